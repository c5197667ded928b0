/*
 * Snapshots an instruction's opcode, operand and offset for reporting. An offset of -1 means no
 * offset, as set by the opcode-only and ReplacementInstruction constructors.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    public class StatsInstruction
    {
        public readonly int Offset;
        public readonly OpCode OpCode;
        public readonly object Operand;

        /// <summary>
        /// The operand's text is taken once at construction, so later changes to a mutable operand
        /// don't change what is printed.
        /// </summary>
        private readonly string _cachedOperandToString;

        public StatsInstruction(OpCode opCode) : this(opCode, null, -1)
        {
        }

        public StatsInstruction(OpCode opCode, object operand, int offset)
        {
            OpCode = opCode;
            Operand = operand;
            Offset = offset;
            _cachedOperandToString = operand != null ? operand.ToString() : null;
        }

        public StatsInstruction(Instruction existingInstructionToClone) :
            this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand, existingInstructionToClone.Offset)
        {
        }

        public StatsInstruction(ReplacementInstruction instructionToClone) : this(instructionToClone.OpCode, instructionToClone.Operand, -1)
        {
        }

        /// <summary>
        /// Without an offset, only the opcode and operand text print. With one, the offset comes
        /// first; for example, offset 16 gives IL_0010: followed by the opcode.
        /// </summary>
        public override string ToString()
        {
            if (Offset == -1)
            {
                if (Operand != null)
                {
                    return $"{OpCode} {_cachedOperandToString}";
                }

                return $"{OpCode}";
            }

            if (Operand == null)
            {
                return $"{FormattedOffset}: {OpCode}";
            }

            return $"{FormattedOffset}: {OpCode} {_cachedOperandToString}";
        }

        public string FormattedOffset => Offset == -1 ? "None" : $"IL_{Offset:x4}";
    }
}
