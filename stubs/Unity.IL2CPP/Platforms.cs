// Stands in for Unity.IL2CPP.Common's targets (Architecture, RuntimePlatform, class-library profiles), its Shell and its option parser.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common.Profiles;
using ExecuteResult = Unity.IL2CPP.Shell.ExecuteResult;

namespace Unity.IL2CPP
{
    public static class PlatformUtils
    {
        public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
    }

    public static class CompilerServicesSupport
    {
        // Il2CppSetOptionAttribute is declared by user code (any namespace); IL2CPP reads it to set code generation options
        public static bool IsSetOptionAttribute(CustomAttribute attribute) => attribute.AttributeType.Name == "Il2CppSetOptionAttribute";
    }
}

namespace Unity.IL2CPP.Shell
{
    public class ExecuteResult
    {
        public int ExitCode { get; set; }
        public string StdOut { get; set; }
        public string StdErr { get; set; }
    }
}

namespace Unity.IL2CPP.Common
{
    public sealed class Architecture
    {
        public static readonly Architecture x86 = new Architecture("x86", 4);
        public static readonly Architecture x64 = new Architecture("x64", 8);
        public static readonly Architecture ARMv7 = new Architecture("ARMv7", 4);
        public static readonly Architecture ARM64 = new Architecture("ARM64", 8);
        static readonly Architecture[] All = { x86, x64, ARMv7, ARM64 };

        Architecture(string name, int pointerSize)
        {
            Name = name;
            PointerSize = pointerSize;
        }

        public string Name { get; }
        public int PointerSize { get; }
        public override string ToString() => Name;

        public static Architecture Parse(string name) => All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown architecture `{name}`; use one of {string.Join(", ", All.Select(a => a.Name))}");
    }

    // Parsed from its name: the class name without "RuntimePlatform" (e.g. `MacOSX`)
    public abstract class RuntimePlatform
    {
        public virtual bool IsWindows => false;
        public virtual bool SupportsCom => false;
        public string Name => GetType().Name.Replace(nameof(RuntimePlatform), "");
        public override string ToString() => Name;

        public static RuntimePlatform Parse(string name)
        {
            var types = typeof(RuntimePlatform).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(RuntimePlatform))).ToArray();
            var type = types.FirstOrDefault(t => string.Equals(t.Name, name + nameof(RuntimePlatform), StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException($"Unknown platform `{name}`; use one of {string.Join(", ", types.Select(t => t.Name.Replace(nameof(RuntimePlatform), "")))}");
            return (RuntimePlatform)Activator.CreateInstance(type);
        }
    }

    // Desktop Windows
    public class WindowsRuntimePlatform : RuntimePlatform
    {
        public override bool IsWindows => true;
        public override bool SupportsCom => true;
    }

    public class WinRTRuntimePlatform : WindowsRuntimePlatform
    {
    }

    public class MacOSXRuntimePlatform : RuntimePlatform
    {
    }

    public class LinuxRuntimePlatform : RuntimePlatform
    {
    }

    public class AndroidRuntimePlatform : RuntimePlatform
    {
    }

    public class iOSRuntimePlatform : RuntimePlatform
    {
    }

    public class WebGLRuntimePlatform : RuntimePlatform
    {
    }

    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable { get; set; }
            public string Arguments { get; set; }
        }

        // Runs the process to its end and captures its output
        public static ExecuteResult Execute(ExecuteArgs args, Action<string> onOutputLine)
        {
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            var startInfo = new ProcessStartInfo(args.Executable, args.Arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (stdout)
                            stdout.AppendLine(e.Data);
                };
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (stderr)
                            stderr.AppendLine(e.Data);
                };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                return new ExecuteResult { ExitCode = process.ExitCode, StdOut = stdout.ToString(), StdErr = stderr.ToString() };
            }
        }
    }

    public static class OptionsHelpers
    {
        // Parser for the option types Unity.Options cannot read by itself; null when the type is not one of them
        public static object CommonCustomOptionParser(Type type, string value)
        {
            if (type == typeof(NPath))
                return value.ToNPath();
            if (type == typeof(RuntimeProfile))
                return Profile.Parse(value);
            if (type == typeof(Architecture))
                return Architecture.Parse(value);
            return type == typeof(RuntimePlatform) ? RuntimePlatform.Parse(value) : null;
        }
    }
}

namespace Unity.IL2CPP.Common.Profiles
{
    public class RuntimeProfile
    {
        public RuntimeProfile(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public override string ToString() => Name;

        // The folder named by ALRETRO_PROFILES_DIR (its subfolder named after the profile when there is one), by default the
        // class-library folder of the running runtime; each with its Facades folder when it has one
        public IEnumerable<NPath> SearchDirectories
        {
            get
            {
                var root = Environment.GetEnvironmentVariable(Profile.DirectoryVariable);
                var dir = string.IsNullOrEmpty(root) ? Path.GetDirectoryName(typeof(object).Assembly.Location).ToNPath() : root.ToNPath();
                if (dir.Combine(Name).Exists())
                    dir = dir.Combine(Name);
                return dir.Combine("Facades").Exists() ? new[] { dir, dir.Combine("Facades") } : new[] { dir };
            }
        }
    }

    public class UnityAotProfile : RuntimeProfile
    {
        public UnityAotProfile() : base("unityaot")
        {
        }
    }

    public static class Profile
    {
        public const string DirectoryVariable = "ALRETRO_PROFILES_DIR";
        public static readonly RuntimeProfile UnityTiny = new RuntimeProfile("unitytiny");
        public static readonly RuntimeProfile UnityAot = new UnityAotProfile();
        static readonly RuntimeProfile[] All = { UnityTiny, UnityAot };

        public static RuntimeProfile Parse(string name) => All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Unknown profile `{name}`; use one of {string.Join(", ", All.Select(p => p.Name))}");

        public static NPath FindAssemblyInSearchDirectories(RuntimeProfile profile, string fileName) =>
            profile.SearchDirectories.Select(d => d.Combine(fileName)).FirstOrDefault(f => f.FileExists());
    }
}
