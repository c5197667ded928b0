using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class Remove : IModificationAction
    {
        private readonly Instruction _instruction;
        private readonly Instruction _newBranchTarget;

        private Remove(Instruction instruction, Instruction newBranchTarget)
        {
            _instruction = instruction;
            _newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, new[] {_instruction.ToStats()}, null, null);
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().RemoveRange(_instruction.CreateRange(_instruction), _newBranchTarget);
        }

        public static IModificationAction Create(Instruction instruction, Instruction newBranchTarget)
        {
            return new Remove(instruction, newBranchTarget);
        }
    }
}
