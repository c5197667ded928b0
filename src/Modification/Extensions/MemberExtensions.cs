using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class MemberExtensions
    {
        // The address-taking twin of a load. The macro forms (ldloc.0, ldarg.1) carry no operand, so their index is
        // given as overrideOperand (the processor maps an int operand of a local or argument opcode); typed ldelem
        // forms are refused.
        public static OpCode ToLoadAddress(this OpCode opCode, out object overrideOperand)
        {
            overrideOperand = null;
            var code = opCode.Code;
            if (code >= Code.Ldarg_0 && code <= Code.Ldarg_3)
            {
                overrideOperand = code - Code.Ldarg_0;
                return OpCodes.Ldarga_S;
            }

            if (code >= Code.Ldloc_0 && code <= Code.Ldloc_3)
            {
                overrideOperand = code - Code.Ldloc_0;
                return OpCodes.Ldloca_S;
            }

            switch (code)
            {
                case Code.Ldloc_S: return OpCodes.Ldloca_S;
                case Code.Ldloc: return OpCodes.Ldloca;
                case Code.Ldarg_S: return OpCodes.Ldarga_S;
                case Code.Ldarg: return OpCodes.Ldarga;
                case Code.Ldfld: return OpCodes.Ldflda;
                case Code.Ldsfld: return OpCodes.Ldsflda;
                case Code.Ldelem_Any: return OpCodes.Ldelema;
            }

            throw new NonFatalNotImplementedEditException($"No address load for `{opCode}`");
        }

        // a body of only nops and a ret
        public static bool EmptyBody(this MethodDefinition method)
        {
            return method.HasBody && method.Body.Instructions.All(i => i.OpCode.Code == Code.Nop || i.OpCode.Code == Code.Ret);
        }

        public static bool NoOrEmptyBody(this MethodDefinition method) => !method.HasBody || method.EmptyBody();

        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
        {
            return method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);
        }

        public static bool IsVoid(this TypeReference type) => type.MetadataType == MetadataType.Void;

        public static bool IsInt32(this TypeReference type) => type.MetadataType == MetadataType.Int32;

        public static bool IsBool(this TypeReference type) => type.MetadataType == MetadataType.Boolean;
    }
}
