using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AlreTro.Tests
{
    public class DiagnosticsTests
    {
        // Swept: an attribute, a generic base swept before the type deriving from it (the sweep report still reads the
        // removed type's base chain), a field and methods of a kept type. Never is used but never created; Target.Hidden
        // is reached only by reflection.
        const string Source = @"using System;
public class UnusedAttribute : Attribute {}
public class Gen<T> {}
public class FromGen : Gen<int> {}
public class Kept
{
    public int unusedField;
    public void Used() {}
    public void Dropped(string s, int[] values) {}
    public T Make<T>(T item) { return item; }
}
public class Never { public int Get() { return 1; } }
public class Target { public void Hidden() { Console.WriteLine(""hidden""); } }
class Program
{
    static void Call(Never n) { if (n != null) n.Get(); }
    static void Main()
    {
        new Kept().Used();
        Call(null);
        typeof(Target).GetMethod(""Hidden"").Invoke(new Target(), null);
    }
}";

        const string Dropped = "System.Void Dropped(System.String,System.Int32[])";

        [Fact]
        public void Report_WritesWhatTheRunDid_AndTheSweptLinkXmlGivenBackKeepsWhatItLists()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var run = w.Link("--include-assembly=prog.exe", "--enable-report", "--enable-improved-reflection");
                Assert.True(run.ExitCode == 0, run.Output);
                var diagnostics = Path.Combine(w.Out, "AlreTro_Diagnostics");
                string Log(params string[] name) => File.ReadAllText(Path.Combine(new[] { diagnostics }.Concat(name).ToArray()));
                string[] Lines(string name) => File.ReadAllLines(Path.Combine(diagnostics, name));

                Assert.Contains("--enable-improved-reflection", Lines("Arguments-Original.log"));
                Assert.Contains("--user-action=Link", Lines("Arguments-Final.log"));
                Assert.Contains("Link => prog", Lines("AssemblyActions-BeforeMark.log"));
                Assert.Contains("ForceParse => System.Void Program::Main()", Lines("MethodActions-BeforeMark.log"));
                Assert.Contains("Nothing => Program", Lines("TypePreserve-BeforeMark.log"));
                Assert.Contains("prog: System.Void Program::Main()", Lines("Roots.log"));
                Assert.DoesNotContain("Kept::Dropped", Log("Roots.log"));

                var sweep = Lines("SweepReport.log");
                Assert.Contains("  - UnusedAttribute", sweep);
                Assert.Contains("  - FromGen", sweep);
                Assert.Contains("    Kept", sweep);
                Assert.Contains("      - " + Dropped, sweep);
                Assert.Contains("      - System.Int32 unusedField", sweep);
                Assert.Contains("    Attributes = 1", sweep);

                Assert.Contains("Marked : System.Void Target::Hidden()", Log("ReflectionUsages.log"));
                Assert.Contains("  Never", Lines("NeverInstantiated.log"));
                Assert.DoesNotContain("  Kept", Lines("NeverInstantiated.log"));
                Assert.Contains("Modified : System.Int32 Never::Get()", Log("Modifications.log"));
                Assert.Contains("Modified : System.Int32 Never::Get()", Log("Messages.log"));
                Assert.Contains("No attributes remaining", Log("KeptAttributes.log"));
                Assert.Contains("Step : AlreTro.Steps.UnitySweepStep", Log("profile.json"));
                Assert.Contains("e=\"Method:System.Void Kept::Used()\"", Log("linkreport.xml"));
                Assert.True(File.Exists(Path.Combine(diagnostics, "linkreport.xml.gz")));
                Assert.Contains("$.get(\"linkreport.xml\"", Log("linkreport.html"));
                Assert.Contains(Dropped, Log("LinkXmlsForTroubleshooting", "OriginalMembers.xml"));
                Assert.Contains("\"Kept\" preserve=\"all\"", Log("LinkXmlsForTroubleshooting", "PerAssembly", "Original", "prog-TypesOnly.xml"));
                Assert.Contains("\"FromGen\" preserve=\"all\"", Log("LinkXmlsForTroubleshooting", "PerAssembly", "Swept", "prog-TypesOnly.xml"));

                // Given back, the xml of what was swept keeps it; the dependencies dump goes where it is asked to.
                File.Copy(Path.Combine(diagnostics, "LinkXmlsForTroubleshooting", "SweptMembers.xml"), w.In("swept.xml"));
                Directory.Delete(w.Out, true);
                run = w.Link("--include-assembly=prog.exe", "-d=.", "--include-link-xml=swept.xml", "--dump-dependencies", "--dependencies-file=deps.xml");
                Assert.True(run.ExitCode == 0, run.Output);
                var types = w.Output("prog.exe").MainModule.Types;
                Assert.Contains("UnusedAttribute", types.Select(t => t.Name));
                Assert.Contains("FromGen", types.Select(t => t.Name));
                Assert.Contains("Gen`1", types.Select(t => t.Name));
                var kept = types.Single(t => t.Name == "Kept");
                Assert.Contains("Dropped", kept.Methods.Select(m => m.Name));
                Assert.Contains("Make", kept.Methods.Select(m => m.Name));
                Assert.Contains("unusedField", kept.Fields.Select(f => f.Name));
                Assert.Contains("e=\"Method:System.Void Kept::Dropped(System.String,System.Int32[])\"", File.ReadAllText(Path.Combine(w.Out, "deps.xml")));
                Assert.False(Directory.Exists(diagnostics));
            }
        }

        [Fact]
        public void Profiling_WritesASectionPerStepInsideTheProgramsOne()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var run = w.Link("--include-assembly=prog.exe", "--enable-profiling");
                Assert.True(run.ExitCode == 0, run.Output);
                var diagnostics = Path.Combine(w.Out, "AlreTro_Diagnostics");
                Assert.Equal(new[] { "profile.json" }, Directory.GetFileSystemEntries(diagnostics).Select(Path.GetFileName));
                var profile = File.ReadAllText(Path.Combine(diagnostics, "profile.json"));
                Assert.Matches(@"\{""name"":""AlreTro\.exe"",""start"":[\d.]+,""duration"":[\d.]+,""thread"":\d+,""nesting"":0\}", profile);
                foreach (var step in new[] { "Mono.Linker.Steps.LoadReferencesStep", "AlreTro.Steps.UnityMarkStep", "AlreTro.Steps.UnitySweepStep", "AlreTro.Steps.UnityOutputStep" })
                    Assert.Matches(@"\{""name"":""Step : " + step.Replace(".", @"\.") + @""",""start"":[\d.]+,""duration"":[\d.]+,""thread"":\d+,""nesting"":1\}", profile);
            }
        }

        [Fact]
        public void Snapshot_CopiesInputAndOutput_WithIlDumps_TestBundle_AndTheProfile()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var run = w.Link("--include-assembly=prog.exe", "--enable-snapshot", "--snapshot-out=snap", "--build-test-bundle", "--enable-ildump", "--enable-profiling");
                Assert.True(run.ExitCode == 0, run.Output);
                var root = Directory.GetDirectories(w.In("snap")).Single();
                Assert.Equal(root, File.ReadAllText(Path.Combine(w.Out, "AlreTro_Diagnostics", "SnapshotLocation.log")));
                string Snap(params string[] parts) => Path.Combine(new[] { root }.Concat(parts).ToArray());

                // The input copy is the assembly as given, the output copy as linked; monodis dumps each (peverify may not run here).
                Assert.True(File.Exists(Snap("input", "prog.exe")) && File.Exists(Snap("output", "prog.exe")));
                Assert.Contains(".class public auto ansi beforefieldinit UnusedAttribute", File.ReadAllText(Snap("input", "prog.il")));
                var outputIl = File.ReadAllText(Snap("output", "prog.il"));
                Assert.Contains(".class public auto ansi beforefieldinit Kept", outputIl);
                Assert.DoesNotContain("UnusedAttribute", outputIl);

                Assert.True(File.Exists(Snap("testbundle", "prog.exe")));
                Assert.Equal(new[] { "--include-assembly=prog.exe" }, File.ReadAllLines(Snap("testbundle", "AlreTroArguments-ForTest.log")));
                Assert.Contains("--build-test-bundle", File.ReadAllLines(Snap("testbundle", "AlreTroArguments-Original.log")));
                Assert.Contains("UnityMarkStep", File.ReadAllText(Snap("output", "AlreTro_Diagnostics", "profile.json")));
            }
        }

        [Fact]
        public void Pause_WaitsAtStartAndAtExitUntilTheResumeFileIsDeleted()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var arguments = $"\"{Workspace.AlreTroExe}\" \"-d={Workspace.ClassLibDir}\" \"--out={w.Out}\" --include-assembly=prog.exe --enable-pause --enable-exit-pause";
                using (var process = Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = w.Dir, UseShellExecute = false }))
                {
                    try
                    {
                        var resume = Path.Combine(w.Out, "AlreTro_Diagnostics", "DeleteToResume.txt");
                        var linked = Path.Combine(w.Out, "prog.exe");
                        foreach (var atExit in new[] { false, true })
                        {
                            WaitFor(() => File.Exists(resume) && File.Exists(linked) == atExit);
                            Thread.Sleep(1200);
                            Assert.False(process.HasExited);
                            Assert.Equal(atExit, File.Exists(linked));
                            File.Delete(resume);
                        }
                        Assert.True(process.WaitForExit(60000));
                        Assert.Equal(0, process.ExitCode);
                    }
                    finally
                    {
                        if (!process.HasExited)
                            process.Kill();
                    }
                }
            }
        }

        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
