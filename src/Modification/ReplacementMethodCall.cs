/*
 * Data holders for replacement code: an instruction given as opcode plus operand, a method paired
 * with such a replacement instruction, and a field variant that also carries the resolved field
 * and whether to make it public.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace AlreTro.Modification
{
	public class ReplacementInstruction
	{
		public readonly OpCode OpCode;
		public readonly object Operand;

		public ReplacementInstruction(OpCode opCode) : this(opCode, null)
		{}

		public ReplacementInstruction(OpCode opCode, object operand)
		{
			OpCode = opCode;
			Operand = operand;
		}

		/// <summary>
		/// Only the opcode and the operand reference are taken; the operand object is shared with
		/// the source instruction.
		/// </summary>
		public ReplacementInstruction(Instruction existingInstructionToClone) : this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand)
		{}

		public override string ToString()
		{
			// Shows the opcode only, not the operand.
			return $"{OpCode}";
		}
	}

	public class ReplacementMethodCall
	{
		public readonly MethodDefinition Method;
		public readonly ReplacementInstruction ReplacementInstruction;

		public ReplacementMethodCall(MethodDefinition method, OpCode opCode, object operand) : this(method, new ReplacementInstruction(opCode, operand))
		{}

		public ReplacementMethodCall(MethodDefinition method, Instruction existingInstructionToClone) : this(method, new ReplacementInstruction(existingInstructionToClone))
		{}

		public ReplacementMethodCall(MethodDefinition method, ReplacementInstruction replacement)
		{
			Method = method;
			ReplacementInstruction = replacement;
		}
	}

	public class ReplacementMethodCallForField : ReplacementMethodCall
	{
		public readonly FieldDefinition ResolvedFieldDefinition;
		public readonly bool MakePublic;

		/// <summary>
		/// The instruction's operand is fieldForInstruction, which can differ from the resolved
		/// definition, so the resolved definition is kept separately.
		/// </summary>
		public ReplacementMethodCallForField(MethodDefinition method, OpCode opCode, FieldDefinition resolvedFieldDefinition, FieldReference fieldForInstruction, bool makePublic) : base(method, opCode, fieldForInstruction)
		{
			ResolvedFieldDefinition = resolvedFieldDefinition;
			MakePublic = makePublic;
		}
	}
}
