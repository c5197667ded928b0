using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class LinkAssemblyTests
    {
        internal const string Lib = @"namespace Lib {
public class TagAttribute : System.Attribute {}
public class Used { [Tag] public static string Hello() { return ""hello "" + Helper.X(); } public void UnusedMethod() {} }
class Helper { public static int X() { return 42; } }
public class Unused { public void M() {} }
public class Api { public void Pub() {} protected void Fam() {} void Priv() {} internal void Intern() {} } }";

        const string Prog = @"using System; using System.Diagnostics; using System.Security; using System.Security.Permissions; using System.Runtime.CompilerServices;
namespace System.Runtime.CompilerServices { class PreserveDependencyAttribute : Attribute { public PreserveDependencyAttribute(string m) {} } }
class MarkAttribute : Attribute {}
[DebuggerDisplay(""{Secret}"")] class Shown { string Secret { get { return ""s""; } } }
class Program {
    [Mark, SecurityCritical, SecurityPermission(SecurityAction.Demand, UnmanagedCode = true), PreserveDependency(""Kept"")]
    static void Main() { new Shown(); Console.WriteLine(Lib.Used.Hello()); }
    static void Kept() {} static void Dead() {} }
class DeadType {}";

        // "N.T" for each type and "N.T::M" for each of its fields, properties and methods.
        internal static string[] Names(AssemblyDefinition assembly) => assembly.MainModule.GetTypes().SelectMany(t => new[] { t.FullName }.Concat(t.Fields.Select(f => f.Name)
            .Concat(t.Properties.Select(p => p.Name)).Concat(t.Methods.Select(m => m.Name)).Select(n => t.FullName + "::" + n))).ToArray();

        // Runs a program of the output with the output's linked core libraries (which need a new mvid on this Mono).
        internal static string RunLinked(Workspace w, string exe) => w.Execute("env", $"MONO_PATH={w.Out} mono {Path.Combine(w.Out, exe)}").Output;

        internal static string[] Attributes(ICustomAttributeProvider provider) => provider.CustomAttributes.Select(a => a.AttributeType.Name).ToArray();

        [Fact]
        public void LinkFromAssemblyKeepsWhatIsReachedAndRuns()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", Lib);
                w.Compile("prog.exe", Prog, "lib.dll");
                Directory.CreateDirectory(w.In("libs"));
                File.Move(w.In("lib.dll"), w.In("libs", "lib.dll"));

                var result = w.Link("-d=libs", "--include-assembly=prog.exe");

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Equal(new[] { "lib.dll", "prog.exe" }, Directory.GetFiles(w.Out).Select(Path.GetFileName).OrderBy(f => f));
                var lib = Names(w.Output("lib.dll"));
                foreach (var kept in new[] { "Lib.Used::Hello", "Lib.Helper::X", "Lib.TagAttribute" })
                    Assert.Contains(kept, lib);
                foreach (var gone in new[] { "Lib.Used::UnusedMethod", "Lib.Used::.ctor", "Lib.Unused", "Lib.Api" })
                    Assert.DoesNotContain(gone, lib);
                var prog = w.Output("prog.exe");
                Assert.Contains("Program::Kept", Names(prog));
                foreach (var gone in new[] { "Program::Dead", "DeadType", "Shown::Secret", "Shown::get_Secret" })
                    Assert.DoesNotContain(gone, Names(prog));
                Assert.Equal(new[] { "MarkAttribute", "SecurityCriticalAttribute" }, Attributes(prog.EntryPoint));
                Assert.True(prog.EntryPoint.HasSecurityDeclarations);
                Assert.Equal(ModuleDefinition.ReadModule(w.In("prog.exe")).Mvid, prog.MainModule.Mvid);
                Assert.Contains("hello 42", w.RunOutput("prog.exe").Output);
            }
        }

        [Fact]
        public void KeepAndStripOptionsChangeWhatStays()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", Lib);
                w.Compile("prog.exe", Prog, "lib.dll");

                var result = w.Link("-a=prog.exe", "--strip-security", "--keep-debug-members", "--keep-dep-attributes");

                Assert.True(result.ExitCode == 0, result.Output);
                var prog = w.Output("prog.exe");
                Assert.Equal(new[] { "MarkAttribute", "PreserveDependencyAttribute" }, Attributes(prog.EntryPoint));
                Assert.False(prog.EntryPoint.HasSecurityDeclarations);
                Assert.Contains("Shown::get_Secret", Names(prog));
            }
        }

        [Fact]
        public void PublicAssemblyAndDirectoryAreRoots()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", Lib);
                var result = w.Link("--include-public-assembly=lib.dll");
                Assert.True(result.ExitCode == 0, result.Output);
                var lib = Names(w.Output("lib.dll"));
                foreach (var kept in new[] { "Lib.Api::Pub", "Lib.Api::Fam", "Lib.Unused::M", "Lib.Used::UnusedMethod", "Lib.Helper::X" })
                    Assert.Contains(kept, lib);
                Assert.DoesNotContain("Lib.Api::Priv", lib);
                Assert.DoesNotContain("Lib.Api::Intern", lib);

                Directory.Delete(w.Out, true);
                Directory.CreateDirectory(w.In("dir"));
                File.Move(w.In("lib.dll"), w.In("dir", "lib.dll"));
                result = w.Link("--include-directory=dir", "-x=" + w.Write("none.xml", "<linker/>"));
                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Contains("Lib.Api::Priv", Names(w.Output("lib.dll")));
            }
        }

        // Core linked, user assemblies copied except lib (linked); the copied program keeps its attributes' types under --used-attrs-only.
        [Fact]
        public void ActionsPerAssemblyGroupAndI18n()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", Lib);
                w.Compile("prog.exe", @"using System; using System.Xml.Linq;
class P { static void Main() { var e = new XElement(""a""); e.Changed += (s, a) => Console.WriteLine(""changed "" + a.ObjectChange); e.Add(new XElement(""b"")); Console.WriteLine(Lib.Used.Hello()); } }",
                    "lib.dll", Path.Combine(Workspace.ClassLibDir, "System.Xml.Linq.dll"));

                var result = w.Link("-a=prog.exe", "-c=link", "-u=copy", "-p=link,lib", "--i18n=west", "--used-attrs-only", "--deterministic-mvid");

                Assert.True(result.ExitCode == 0, result.Output);
                var files = Directory.GetFiles(w.Out).Select(Path.GetFileName).ToArray();
                foreach (var file in new[] { "mscorlib.dll", "System.Xml.Linq.dll", "I18N.dll", "I18N.West.dll" })
                    Assert.Contains(file, files);
                Assert.DoesNotContain("I18N.CJK.dll", files);
                Assert.True(w.Output("mscorlib.dll").MainModule.Types.Count < ModuleDefinition.ReadModule(Path.Combine(Workspace.ClassLibDir, "mscorlib.dll")).Types.Count);
                Assert.Equal(File.ReadAllBytes(w.In("prog.exe")), File.ReadAllBytes(Path.Combine(w.Out, "prog.exe")));
                var lib = Names(w.Output("lib.dll"));
                Assert.DoesNotContain("Lib.Unused", lib);
                Assert.DoesNotContain("Lib.TagAttribute", lib);
                Assert.Equal("changed Add\nhello 42\n", RunLinked(w, "prog.exe"));
            }
        }

        // mscorlib embeds a link xml: copied, it is still written as it came in.
        [Fact]
        public void CopiedCoreIsWrittenAsItCameIn()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", "class P { static void Main() {} }");
                var result = w.Link("-a=prog.exe", "-c=copy");
                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Equal(File.ReadAllBytes(Path.Combine(Workspace.ClassLibDir, "mscorlib.dll")), File.ReadAllBytes(Path.Combine(w.Out, "mscorlib.dll")));
            }
        }

        [Fact]
        public void MvidOptionsAndSymbols()
        {
            using (var w = new Workspace())
            {
                w.Execute("mcs", $"-debug -out:{w.In("p.exe")} {w.Write("p.cs", "class P { static void Main() {} }")}");
                var input = ModuleDefinition.ReadModule(w.In("p.exe")).Mvid;
                System.Guid Run(params string[] args)
                {
                    if (Directory.Exists(w.Out))
                        Directory.Delete(w.Out, true);
                    var result = w.Link(new[] { "-a=p.exe" }.Concat(args).ToArray());
                    Assert.True(result.ExitCode == 0, result.Output);
                    Assert.Equal(args.Contains("--link-symbols"), File.Exists(Path.Combine(w.Out, "p.exe.mdb")));
                    return w.Output("p.exe").MainModule.Mvid;
                }

                var deterministic = Run("--deterministic-mvid", "--link-symbols");
                Assert.NotEqual(input, deterministic);
                Assert.Equal(deterministic, Run("--deterministic-mvid", "--link-symbols"));
                var fresh = Run("--new-mvid");
                Assert.NotEqual(input, fresh);
                Assert.NotEqual(deterministic, fresh);
            }
        }

        // fac.dll only forwards Fwd.T to impl.dll: it goes, and prog is pointed at impl, unless --keep-facades.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FacadesGoUnlessKept(bool keep)
        {
            using (var w = new Workspace())
            {
                const string type = "namespace Fwd { public class T { public static string Say() { return \"fwd\"; } } }";
                w.Compile("fac.dll", type);
                w.Compile("prog.exe", "class P { static void Main() { System.Console.WriteLine(Fwd.T.Say()); } }", "fac.dll");
                w.Compile("impl.dll", type);
                w.Compile("fac.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(Fwd.T))]", "impl.dll");

                var result = w.Link(keep ? new[] { "-a=prog.exe", "--keep-facades" } : new[] { "-a=prog.exe" });

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Equal(keep, File.Exists(Path.Combine(w.Out, "fac.dll")));
                Assert.Contains(keep ? "fac" : "impl", w.Output("prog.exe").MainModule.AssemblyReferences.Select(r => r.Name));
                Assert.Contains("fwd", w.RunOutput("prog.exe").Output);
            }
        }

        [Fact]
        public void CustomStepRunsWhereItIsPlaced()
        {
            using (var w = new Workspace())
            {
                var dir = Path.GetDirectoryName(Workspace.AlreTroExe);
                w.Compile("step.dll", @"public class RenameStep : Mono.Linker.Steps.BaseStep { protected override void Process() {
foreach (var a in Context.GetAssemblies()) { var t = a.MainModule.GetType(""Program""); if (t != null) t.Name = ""Renamed""; } } }",
                    Path.Combine(dir, "Stubs.dll"), Path.Combine(dir, "Mono.Cecil.dll"));
                w.Compile("prog.exe", "class Program { static void Main() {} }");

                var result = w.Link("-a=prog.exe", "--custom-step=-OutputStep:RenameStep@step.dll");

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Contains("Renamed", Names(w.Output("prog.exe")));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SilentHidesMessages(bool silent)
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", "class Program { static void Main() {} }");
                w.Write("link.xml", "<linker><assembly fullname='prog'><type fullname='Nope'/></assembly></linker>");

                var result = w.Link(silent ? new[] { "-d=.", "-x=link.xml", "--silent" } : new[] { "-d=.", "-x=link.xml" });

                Assert.Equal(0, result.ExitCode);
                Assert.Equal(!silent, result.Output.Contains("Could not find the type Nope"));
            }
        }
    }
}
