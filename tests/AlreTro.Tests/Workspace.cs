using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Tests
{
    // A temporary folder in which a test compiles its inputs with Mono's mcs, runs AlreTro.exe under Mono and reads the output.
    public class Workspace : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "alretro-tests", Guid.NewGuid().ToString("N"));

        public Workspace()
        {
            Directory.CreateDirectory(Dir);
        }

        public static string ClassLibDir => Path.GetDirectoryName(typeof(object).Assembly.Location);

        // CodeBase, not Location: xunit runs a shadow copy of the test dll, without AlreTro.exe beside it.
        public static string AlreTroExe => Path.Combine(Path.GetDirectoryName(new Uri(typeof(Workspace).Assembly.CodeBase).LocalPath), "AlreTro.exe");

        public string Out => Path.Combine(Dir, "out");

        public string In(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

        public string Write(string name, string text)
        {
            File.WriteAllText(In(name), text);
            return In(name);
        }

        // Compiles one C# source into Dir/name (an .exe or a .dll) against the given assemblies of Dir.
        public string Compile(string name, string source, params string[] references)
        {
            var target = name.EndsWith(".exe") ? "exe" : "library";
            var refs = string.Concat(references.Select(r => $" -r:{In(r)}"));
            var result = Execute("mcs", $"-target:{target} -unsafe -langversion:experimental -out:{In(name)}{refs} {Write(name + ".cs", source)}");
            if (result.ExitCode != 0)
                throw new InvalidOperationException(result.Output);
            return In(name);
        }

        // Runs the linker with the given arguments, in Dir, the class libraries of the running Mono as a search directory.
        public Result Link(params string[] args)
        {
            return Execute("mono", string.Join(" ", new[] { AlreTroExe, $"-d={ClassLibDir}", $"--out={Out}" }.Concat(args).Select(Quote)));
        }

        public Result RunOutput(string exe) => Execute("mono", Quote(Path.Combine(Out, exe)));

        public AssemblyDefinition Output(string file) => AssemblyDefinition.ReadAssembly(Path.Combine(Out, file));

        public Result Execute(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = stdout + stderr.Result };
            }
        }

        static string Quote(string arg) => arg.Contains(" ") ? "\"" + arg + "\"" : arg;

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }

    public class Result
    {
        public int ExitCode;
        public string Output;
    }
}
