using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    // a call whose executed method is certain (Known); Original is the reference at the call site
    public class KnowableCallInstruction
    {
        public readonly Instruction Instruction;
        public readonly MethodDefinition Known;
        public readonly MethodReference Original;
        public readonly CallInstruction CallInstruction;

        public KnowableCallInstruction(CallInstruction callInstruction, MethodDefinition known)
        {
            Instruction = callInstruction.Instruction;
            Known = known;
            Original = callInstruction.Method;
            CallInstruction = callInstruction;
        }
    }
}
