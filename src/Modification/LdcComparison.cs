/*
 * Compares the constant values pushed by two IL constant-load instructions, as signed
 * greater-than, unsigned greater-than or equality, and gets less-than by swapping the arguments.
 * Each comparison tries a fixed order of cases: both instructions without an operand, both with an
 * sbyte operand, both read as int, both read as long, then one int and one long. The int and long
 * cases use the operand-reading extension helpers. A pair that matches none of these cases throws
 * NotImplementedException.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public static class LdcComparison
	{
		public static bool EvaluateGreaterThan(Instruction ins1, Instruction ins2)
		{
			// The short forms ldc.i4.m1 through ldc.i4.8 carry no operand, and their Code values
			// run in value order, so comparing the codes compares the constants.
			if (ins1.Operand == null && ins2.Operand == null)
				return ins1.OpCode.Code > ins2.OpCode.Code;
			if (ins1.Operand is sbyte op1 && ins2.Operand is sbyte op2)
				return op1 > op2;
			if (ins1.TryGetOperandAsInt(out var int1) && ins2.TryGetOperandAsInt(out var int2))
				return int1 > int2;
			if (ins1.TryGetOperandAsLong(out var long1) && ins2.TryGetOperandAsLong(out var long2))
				return long1 > long2;
			// The mixed cases are reached only after both same-width checks fail, so one constant
			// is int-sized and the other long-sized; the int is widened to long for the
			// comparison.
			if (ins1.TryGetOperandAsInt(out var mixedInt1) && ins2.TryGetOperandAsLong(out var mixedLong2))
				return mixedInt1 > mixedLong2;
			if (ins1.TryGetOperandAsLong(out var mixedLong1) && ins2.TryGetOperandAsInt(out var mixedInt2))
				return mixedLong1 > mixedInt2;
			// Any pair the checks above do not recognise ends here, so callers must only pass
			// constant loads these helpers can read.
			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}

		/// <summary>
		/// a &lt; b is the same as b &gt; a, so the arguments are swapped; equal constants give
		/// false both ways.
		/// </summary>
		public static bool EvaluateLessThan(Instruction ins1, Instruction ins2)
			=> EvaluateGreaterThan(ins2, ins1);
		
		public static bool EvaluateGreaterThanUnsigned(Instruction ins1, Instruction ins2)
		{
			if (ins1.Operand == null && ins2.Operand == null)
				return unchecked((uint)(ins1.OpCode.Code - Code.Ldc_I4_0) > (uint)(ins2.OpCode.Code - Code.Ldc_I4_0));
			if (ins1.Operand is sbyte op1 && ins2.Operand is sbyte op2)
				return (byte)op1 > (byte)op2;
			if (ins1.TryGetOperandAsUInt(out var int1) && ins2.TryGetOperandAsUInt(out var int2))
				return int1 > int2;
			if (ins1.TryGetOperandAsULong(out var long1) && ins2.TryGetOperandAsULong(out var long2))
				return long1 > long2;
			if (ins1.TryGetOperandAsUInt(out var mixedInt1) && ins2.TryGetOperandAsULong(out var mixedLong2))
				return mixedInt1 > mixedLong2;
			if (ins1.TryGetOperandAsULong(out var mixedLong1) && ins2.TryGetOperandAsUInt(out var mixedInt2))
				return mixedLong1 > mixedInt2;
			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}

		public static bool EvaluateLessThanUnsigned(Instruction ins1, Instruction ins2)
			=> EvaluateGreaterThanUnsigned(ins2, ins1);

		public static bool EvaluateEquals(Instruction ins1, Instruction ins2)
		{
			if (ins1.Operand == null && ins2.Operand == null)
				return ins1.OpCode.Code == ins2.OpCode.Code;
			if (ins1.Operand is sbyte op1 && ins2.Operand is sbyte op2)
				return op1 == op2;
			if (ins1.TryGetOperandAsInt(out var int1) && ins2.TryGetOperandAsInt(out var int2))
				return int1 == int2;
			if (ins1.TryGetOperandAsLong(out var long1) && ins2.TryGetOperandAsLong(out var long2))
				return long1 == long2;
			if (ins1.TryGetOperandAsInt(out var mixedInt1) && ins2.TryGetOperandAsLong(out var mixedLong2))
				return mixedInt1 == mixedLong2;
			if (ins1.TryGetOperandAsLong(out var mixedLong1) && ins2.TryGetOperandAsInt(out var mixedInt2))
				return mixedLong1 == mixedInt2;
			throw new NotImplementedException($"Unhandled comparison between : {ins1} to {ins2}");
		}
	}
}
