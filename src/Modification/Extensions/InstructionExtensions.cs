using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;

namespace AlreTro.Modification.Extensions
{
    public static class InstructionExtensions
    {
        // pops per StackBehaviour, read from the enum names (Popref_popi_popi = 3); Varpop is computed
        private static readonly int[] Pops = BuildPops();

        private static int[] BuildPops()
        {
            var values = (StackBehaviour[])Enum.GetValues(typeof(StackBehaviour));
            var pops = new int[values.Length + 1];
            foreach (var value in values)
            {
                var name = value.ToString();
                if (name.StartsWith("Pop") && value != StackBehaviour.Pop0 && value != StackBehaviour.PopAll)
                    pops[(int)value] = name.Split('_').Length;
            }

            return pops;
        }

        public static bool CallsAMethod(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            return code == Code.Call || code == Code.Callvirt || code == Code.Newobj;
        }

        public static bool IsCallAny(this Instruction ins) => ins.OpCode.Code == Code.Call || ins.OpCode.Code == Code.Callvirt;

        public static bool IsNewObj(this Instruction ins) => ins.OpCode.Code == Code.Newobj;

        public static bool IsNewArr(this Instruction ins) => ins.OpCode.Code == Code.Newarr;

        public static bool IsLdStr(this Instruction ins) => ins.OpCode.Code == Code.Ldstr;

        public static bool IsNoOp(this Instruction ins) => ins.OpCode.Code == Code.Nop;

        public static bool IsReturn(this Instruction ins) => ins.OpCode.Code == Code.Ret;

        public static bool IsSwitch(this Instruction ins) => ins.OpCode.Code == Code.Switch;

        public static bool IsLeave(this Instruction ins) => ins.OpCode.Code == Code.Leave || ins.OpCode.Code == Code.Leave_S;

        public static bool IsLdarg0(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            return code == Code.Ldarg_0 || (code == Code.Ldarg || code == Code.Ldarg_S) && ((ParameterDefinition)ins.Operand).Sequence == 0;
        }

        // a load that pushes a value (not an address)
        public static bool IsLoad(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            if (code >= Code.Ldarg_0 && code <= Code.Ldloc_3 || code >= Code.Ldelem_I1 && code <= Code.Ldelem_Ref || code >= Code.Ldind_I1 && code <= Code.Ldind_Ref)
                return true;
            switch (code)
            {
                case Code.Ldarg_S:
                case Code.Ldarg:
                case Code.Ldloc_S:
                case Code.Ldloc:
                case Code.Ldfld:
                case Code.Ldsfld:
                case Code.Ldelem_Any:
                    return true;
            }

            return ins.IsLoadConstant();
        }

        public static bool IsLoadConstant(this Instruction ins) => ins.IsLdcAny() || ins.OpCode.Code == Code.Ldnull || ins.OpCode.Code == Code.Ldstr;

        public static bool IsLdcAny(this Instruction ins) => ins.OpCode.Code >= Code.Ldc_I4_M1 && ins.OpCode.Code <= Code.Ldc_R8;

        public static bool IsLdcIntAny(this Instruction ins) => ins.OpCode.Code >= Code.Ldc_I4_M1 && ins.OpCode.Code <= Code.Ldc_I8;

        // branches with a single target operand, leave included
        public static bool IsBranch(this Instruction ins)
        {
            var type = ins.OpCode.OperandType;
            return type == OperandType.InlineBrTarget || type == OperandType.ShortInlineBrTarget;
        }

        public static bool IsForwardUnconditionalBranch(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            if (code != Code.Br && code != Code.Br_S && !ins.IsLeave())
                return false;

            for (var next = ins.Next; next != null; next = next.Next)
            {
                if (next == ins.Operand)
                    return true;
            }

            return false;
        }

        public static bool IsOutsideOf(this Instruction ins, TryBlock block) => !block.Contains(ins);

        // for ret the count needs the method; without it ret counts 0
        public static int StackPopCount(this Instruction ins, MethodDefinition method = null)
        {
            var opCode = ins.OpCode;
            if (opCode.StackBehaviourPop != StackBehaviour.Varpop)
                return Pops[(int)opCode.StackBehaviourPop];
            if (opCode.Code == Code.Ret)
                return method != null && method.ReturnType.MetadataType != MetadataType.Void ? 1 : 0;

            var signature = (IMethodSignature)ins.Operand;
            var count = signature.Parameters.Count;
            if (opCode.Code == Code.Newobj)
                return count;
            if (signature.HasThis && !signature.ExplicitThis)
                count++;
            return opCode.Code == Code.Calli ? count + 1 : count;
        }

        internal static int StackPushCount(this Instruction ins)
        {
            switch (ins.OpCode.StackBehaviourPush)
            {
                case StackBehaviour.Push0:
                    return 0;
                case StackBehaviour.Push1_push1:
                    return 2;
                case StackBehaviour.Varpush:
                    return ins.OpCode.Code != Code.Newobj && ((IMethodSignature)ins.Operand).ReturnType.MetadataType == MetadataType.Void ? 0 : 1;
                default:
                    return 1;
            }
        }

        public static bool TryGetOperandAsInt(this Instruction ins, out int value)
        {
            var code = ins?.OpCode.Code;
            value = 0;
            if (code >= Code.Ldc_I4_M1 && code <= Code.Ldc_I4_8)
                value = code.Value - Code.Ldc_I4_0;
            else if (code == Code.Ldc_I4_S)
                value = (sbyte)ins.Operand;
            else if (code == Code.Ldc_I4)
                value = (int)ins.Operand;
            else
                return false;
            return true;
        }

        public static bool TryGetOperandAsLong(this Instruction ins, out long value)
        {
            var isLong = ins?.OpCode.Code == Code.Ldc_I8;
            value = isLong ? (long)ins.Operand : 0;
            return isLong;
        }

        public static bool TryGetOperandAsUInt(this Instruction ins, out uint value)
        {
            var result = ins.TryGetOperandAsInt(out var v);
            value = unchecked((uint)v);
            return result;
        }

        public static bool TryGetOperandAsULong(this Instruction ins, out ulong value)
        {
            var result = ins.TryGetOperandAsLong(out var v);
            value = unchecked((ulong)v);
            return result;
        }

        internal static bool IsLdloc(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            return code >= Code.Ldloc_0 && code <= Code.Ldloc_3 || code == Code.Ldloc_S || code == Code.Ldloc;
        }

        internal static bool IsStloc(this Instruction ins)
        {
            var code = ins.OpCode.Code;
            return code >= Code.Stloc_0 && code <= Code.Stloc_3 || code == Code.Stloc_S || code == Code.Stloc;
        }

        // the local an ldloc/ldloca/stloc form uses, macro forms decoded from the opcode
        internal static VariableDefinition GetVariable(this Instruction ins, MethodBody body)
        {
            var code = ins.OpCode.Code;
            if (code >= Code.Ldloc_0 && code <= Code.Ldloc_3)
                return body.Variables[code - Code.Ldloc_0];
            if (code >= Code.Stloc_0 && code <= Code.Stloc_3)
                return body.Variables[code - Code.Stloc_0];
            return ins.Operand as VariableDefinition;
        }

        // the parameter an ldarg/ldarga/starg form uses; argument 0 of an instance method is `this`
        internal static ParameterDefinition GetParameter(this Instruction ins, MethodBody body)
        {
            var code = ins.OpCode.Code;
            if (code < Code.Ldarg_0 || code > Code.Ldarg_3)
                return ins.Operand as ParameterDefinition;

            var index = code - Code.Ldarg_0;
            if (body.Method.HasThis)
            {
                if (index == 0)
                    return body.ThisParameter;
                index--;
            }

            return body.Method.Parameters[index];
        }
    }
}
