using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class PlatformFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.PlatformFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            // A missing platform is treated as a pipeline setup error, not as a method to skip.
            if (Context.Platform == null)
                throw new InvalidOperationException(
                    "This step should not be added to the pipeline when the platform is not known");

            if (!IsPlatformMethodThatShouldBeFixed(method, out string value))
                return PassResult.NoneAvailable;

            TypeDefinition returnType = method.ReturnType.Resolve();

            // An unresolvable return type leaves the method unchanged.
            if (returnType == null)
                return PassResult.NoneAvailable;

            if (returnType.IsEnum || method.ReturnType.IsInt32())
            {
                // Values from -128 to 127 use the short-form load: "4" becomes Ldc_I4_S 4, while
                // "300" fails the sbyte parse and is emitted as Ldc_I4 300. int.Parse throws on
                // text that is not an integer.
                if (sbyte.TryParse(value, out sbyte sVal))
                {
                    return FixMethodReturnValue(OpCodes.Ldc_I4_S, sVal);
                }

                return FixMethodReturnValue(OpCodes.Ldc_I4, int.Parse(value));
            }

            if (method.ReturnType.IsBool())
            {
                // The bool getter matched below yields "1" or "0". Text such as "true" or "False"
                // is still accepted through bool.TryParse, and anything else throws.
                if (value == "1")
                {
                    return FixMethodReturnValue(OpCodes.Ldc_I4_1);
                }

                if (value == "0")
                {
                    return FixMethodReturnValue(OpCodes.Ldc_I4_0);
                }

                if (bool.TryParse(value, out bool result))
                {
                    return FixMethodReturnValue(result ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                }

                throw new InvalidOperationException($"Invalid value `{value}` for method `{method}`");
            }

            throw new NotImplementedException($"Support for methods with return values of {returnType} has not been implemented");
        }

        private bool IsPlatformMethodThatShouldBeFixed(MethodDefinition method, out string value)
        {
            // Name, declaring type, namespace and module name must all match, so a same-named
            // getter elsewhere is not rewritten.
            if (method.Name == "get_Platform" && method.DeclaringType.Name == "OperatingSystem" &&
                method.DeclaringType.Namespace == "System" && method.Module.Name == "mscorlib.dll")
            {
                // Windows targets report Win32NT and every other platform reports Unix. The enum
                // value is turned into its number as text so ProcessOnce can parse it as an
                // integer constant.
                if (IsTargetPlatformWindows())
                {
                    value = ((int)PlatformID.Win32NT).ToString();
                }
                else if (Context.Platform is MacOSXRuntimePlatform)
                {
                    value = ((int)PlatformID.Unix).ToString();
                }
                else
                {
                    value = ((int)PlatformID.Unix).ToString();
                }

                return true;
            }

            if (method.Name == "get_IsWindows" && method.DeclaringType.Name == "TimeZoneInfo" &&
                method.DeclaringType.Namespace == "System" && method.Module.Name == "mscorlib.dll")
            {
                value = IsTargetPlatformWindows() ? "1" : "0";
                return true;
            }

            value = null;
            return false;
        }

        private bool IsTargetPlatformWindows()
        {
            return Context.Platform.IsWindows;
        }

        private PassResult FixMethodReturnValue(OpCode opCode, object operand = null)
        {
            using (var editor = Edit())
            {
                // The new body is exactly two instructions: load the constant, then return it.
                editor.ReplaceBody(new[] { new ReplacementInstruction(opCode, operand), new ReplacementInstruction(OpCodes.Ret) });
                return editor.Apply();
            }
        }
    }
}
