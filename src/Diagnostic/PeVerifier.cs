using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Shell;

namespace AlreTro.Diagnostic
{
    public static class PeVerifier
    {
        const string ToolName = "peverify";

        public static bool Available()
        {
            return Which.Run(ToolName) != null;
        }

        public static ExecuteResult Run(NPath assembly)
        {
            return Shell.Execute(new Shell.ExecuteArgs { Executable = Which.Run(ToolName).ToString(), Arguments = $"\"{assembly}\"" }, null);
        }
    }
}
