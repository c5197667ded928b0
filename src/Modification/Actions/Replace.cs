/*
 * Factory for actions that swap a single instruction or an instruction range for a sequence of
 * replacement instructions. The opcode overloads wrap each opcode in a ReplacementInstruction. As
 * a result, all single-instruction forms end in ReplaceWithSequence and the range form ends in
 * ReplaceRangeWithSequence. Both actions report old and new instructions as stats in CaptureAction
 * and make the edit through the method body's smart IL processor in Apply.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal static class Replace
    {
        public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceRangeWithSequence(range, replacementSequence);
        }

        public static IModificationAction Create(Instruction instruction, OpCode replacement)
        {
            return Create(instruction, new[] {replacement});
        }

        public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence)
        {
            // Each opcode becomes one ReplacementInstruction built from the opcode alone, so two
            // opcodes give a two-element sequence.
            return Create(instruction, replacementSequence.Select(c => new ReplacementInstruction(c)).ToArray());
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement)
        {
            return Create(instruction, new[] {replacement});
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceWithSequence(instruction, replacementSequence);
        }

        /// <summary>
        /// Replaces exactly one instruction with the stored sequence.
        /// </summary>
        private class ReplaceWithSequence : IModificationAction
        {
            private readonly Instruction _instruction;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceWithSequence(Instruction instruction, ReplacementInstruction[] replacementSequence)
            {
                _instruction = instruction;
                _replacementSequence = replacementSequence;
            }

            public string Name
            {
                get { return "Replace"; }
            }

            public BaseAppliedAction CaptureAction()
            {
                // The old side is the single instruction. No exception-handler stats are recorded,
                // unlike ReplaceBody.
                return new AppliedAction(this,
                    new[] {_instruction.ToStats()},
                    _replacementSequence.ToStats().ToArray(),
                    null);
            }

            public void Apply(MethodDefinition method)
            {
                // Edits the body of the method passed in; the instruction stored at creation is
                // expected to belong to it.
                method.Body.GetSmartILProcessor().Replace(_instruction, _replacementSequence);
            }
        }

        /// <summary>
        /// Replaces a whole instruction range with the stored sequence.
        /// </summary>
        private class ReplaceRangeWithSequence : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceRangeWithSequence(InstructionRange range, ReplacementInstruction[] replacementSequence)
            {
                _range = range;
                _replacementSequence = replacementSequence;
            }

            public string Name
            {
                get { return "Replace"; }
            }

            public BaseAppliedAction CaptureAction()
            {
                // Old stats come from every instruction in the range, and new stats from the
                // replacement sequence.
                return new AppliedAction(
                    this,
                    _range.Sequence.ToStats().ToArray(),
                    _replacementSequence.ToStats().ToArray(),
                    null);
            }

            public void Apply(MethodDefinition method)
            {
                // Uses the range overload of Replace on the processor of the given method.
                method.Body.GetSmartILProcessor().Replace(_range, _replacementSequence);
            }
        }
    }
}
