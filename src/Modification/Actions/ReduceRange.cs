using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    // Collapses a range into a single instruction
    internal class ReduceRange : IModificationAction
    {
        private readonly InstructionRange _range;
        private readonly ReplacementInstruction _replacement;

        private ReduceRange(InstructionRange range, ReplacementInstruction replacement)
        {
            _range = range;
            _replacement = replacement;
        }

        public string Name => "Reduce Range";

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), new[] {new StatsInstruction(_replacement)}, null);
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().Replace(_range, new[] {_replacement});
        }

        public static IModificationAction Create(InstructionRange range, OpCode opCode, object operand)
        {
            return Create(range, new ReplacementInstruction(opCode, operand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRange(range, replacement);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return Create(range, new ReplacementInstruction(replacement));
        }
    }
}
