using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    // a call as written: its operand and what that resolves to
    public class CallInstruction
    {
        public readonly Instruction Instruction;
        public readonly MethodReference Method;
        public readonly MethodDefinition MethodResolved;

        public CallInstruction(Instruction instruction, MethodReference method, MethodDefinition methodResolved)
        {
            Instruction = instruction;
            Method = method;
            MethodResolved = methodResolved;
        }
    }
}
