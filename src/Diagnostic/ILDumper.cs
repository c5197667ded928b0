using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Shell;

namespace AlreTro.Diagnostic
{
    // Dumps the IL of an assembly with Mono's monodis into <asm>.il beside it.
    public static class ILDumper
    {
        const string ToolName = "monodis";

        public static bool Available()
        {
            return Which.Run(ToolName) != null;
        }

        public static ExecuteResult Run(NPath assembly)
        {
            var output = assembly.Parent.Combine(assembly.FileNameWithoutExtension + ".il");
            return Shell.Execute(new Shell.ExecuteArgs { Executable = Which.Run(ToolName).ToString(), Arguments = $"--output=\"{output}\" \"{assembly}\"" }, null);
        }
    }
}
