using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using RuntimeArchitecture = System.Runtime.InteropServices.Architecture;

namespace AlreTro.Steps.Modification
{
    public class ArchitectureFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ArchitectureFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            if (!method.IsStatic || !IsArchitectureMethodThatShouldBeFixed(method, out int value))
                return PassResult.NoneAvailable;

            using (var editor = Edit())
            {
                editor.ReplaceBody(new[] {new ReplacementInstruction(OpCodes.Ldc_I4, value), new ReplacementInstruction(OpCodes.Ret)});
                return editor.Apply();
            }
        }

        // Only what the target architecture decides: a 32-bit process says nothing about the operating system
        private bool IsArchitectureMethodThatShouldBeFixed(MethodDefinition method, out int value)
        {
            var is64Bit = Context.Architecture.PointerSize == 8;
            var isArm = Context.Architecture.Name.StartsWith("ARM");

            var processArchitecture = (int)(isArm
                ? (is64Bit ? RuntimeArchitecture.Arm64 : RuntimeArchitecture.Arm)
                : (is64Bit ? RuntimeArchitecture.X64 : RuntimeArchitecture.X86));
            value = 0;
            switch (method.DeclaringType.FullName + "::" + method.Name)
            {
                case "System.IntPtr::get_Size":
                case "System.UIntPtr::get_Size":
                    value = is64Bit ? 8 : 4;
                    return true;
                case "System.Environment::get_Is64BitProcess":
                    value = is64Bit ? 1 : 0;
                    return true;
                case "System.Environment::get_Is64BitOperatingSystem":
                    value = 1;
                    return is64Bit;
                case "System.Runtime.InteropServices.RuntimeInformation::get_ProcessArchitecture":
                    value = processArchitecture;
                    return true;
                case "System.Runtime.InteropServices.RuntimeInformation::get_OSArchitecture":
                    value = processArchitecture;
                    return is64Bit;
            }

            return false;
        }
    }
}
