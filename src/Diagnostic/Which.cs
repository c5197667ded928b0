/*
 * Finds an executable on the search path by running where on Windows or which elsewhere, and
 * returns null when it is not found.
 */
using System;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
    internal static class Which
    {
        public static NPath Run(string name)
        {
            var result = Shell.Execute(
                new Shell.ExecuteArgs
                {
                    Executable = PlatformUtils.IsWindows() ? "where" : "which",
                    Arguments = name
                },
                null
            );

            if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.StdOut))
                return null;

            // Takes only the first line of output when several matches print; the trims remove
            // Windows carriage returns.
            return result.StdOut.Trim().Split('\n')[0].Trim().ToNPath();
        }
    }
}
