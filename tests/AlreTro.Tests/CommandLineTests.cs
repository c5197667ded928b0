using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;
using static AlreTro.Tests.LinkAssemblyTests;

namespace AlreTro.Tests
{
    public class CommandLineTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("--help")]
        public void HelpListsTheOptionsButNotTheHiddenOnes(string args)
        {
            using (var w = new Workspace())
            {
                var result = w.Execute("mono", Workspace.AlreTroExe + " " + args);

                Assert.Equal(1, result.ExitCode);
                foreach (var shown in new[] { "--include-assembly, -a", "Link from a list of assemblies", "--deterministic-mvid, --deterministic", "--rule-set  <RuleSet>" })
                    Assert.Contains(shown, result.Output);
                foreach (var hidden in new[] { "--parameter", "--skip-unresolved", "--enable-feature", "--unity-root-strategy", "--disable-opt", "--dump-dependencies", "-g," })
                    Assert.DoesNotContain(hidden, result.Output);
            }
        }

        [Theory]
        [InlineData("--bogus --foo=1", "Unknown arguments", "--bogus", "--foo=1")]
        [InlineData("--version", "Unity CIL Linker Version ")]
        [InlineData("-d=.", "No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", "--search-directory, -d")]
        [InlineData("-g=true", "The -g <bool> argument has changed.  Please use --new-mvid")]
        [InlineData("-b=true", "The -b <bool> argument has changed.  Please use --link-symbols")]
        [InlineData("-t=true", "The -t <bool> argument has changed.  Please use --keep-facades")]
        public void InformationAndErrorsStopTheRun(string args, params string[] expected) => AssertRejected(args, expected);

        [Theory]
        [InlineData("--use-editor-options", "The --dotnetprofile is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile=unityaot", "The --dotnetruntime is required when --use-editor-options is used")]
        [InlineData("--use-editor-options --dotnetprofile=unityaot --dotnetruntime=mono --rule-set=experimental",
            "The --platform is required when --use-editor-options and the value of --rule-set is Experimental")]
        [InlineData("--use-dots-options", "The --dotnetprofile is required when --use-dots-options is used")]
        [InlineData("--use-dots-options --dotnetprofile=unitytiny --i18n=west", "the only supported value for --i18n is `none`")]
        [InlineData("--use-dots-options --dotnetprofile=unityaot --include-unity-root-assembly=a.dll", "--include-unity-root-assembly cannot be used with dots options")]
        [InlineData("--use-dots-options --use-editor-options --dotnetprofile=unityaot --dotnetruntime=il2cpp", "The --use-dots-options and --use-editor-options cannot be used together")]
        [InlineData("--include-profile-search-dirs", "The --include-profile-search-dirs can only be used when the --dotnetprofile option is used")]
        [InlineData("--include-profile-descriptors", "The --include-profile-descriptors can only be used when the --dotnetprofile option is used")]
        [InlineData("--dotnetprofile=unitytiny --include-profile-descriptors", "The --include-profile-descriptors is not supported with profile `unitytiny`")]
        [InlineData("--dotnetprofile=net20", "Unknown profile `net20`")]
        [InlineData("--platform=Amiga", "Unknown platform `Amiga`")]
        [InlineData("--architecture=mips", "Unknown architecture `mips`")]
        public void PresetChecksRejectBadCombinations(string args, params string[] expected) => AssertRejected("-a=prog.exe " + args, expected);

        static void AssertRejected(string args, string[] expected)
        {
            using (var w = new Workspace())
            {
                var result = w.Link(args.Split(' '));

                Assert.Equal(1, result.ExitCode);
                foreach (var text in expected)
                    Assert.Contains(text, result.Output);
                Assert.False(Directory.Exists(w.Out));
            }
        }

        // Builds prog.exe (using lib.dll, referencing features.dll and lib2.dll only from dead code) and link.xml.
        static void Prepare(Workspace w)
        {
            w.Compile("lib.dll", Lib);
            w.Compile("features.dll", "namespace Lib { public class Etw {} public class Com {} public class Sre {} public class Spare {} }");
            w.Compile("lib2.dll", "public class Only {}");
            w.Compile("prog.exe", @"class Program { [System.Security.SecurityCritical] static void Main() { System.Console.WriteLine(Lib.Used.Hello()); }
static object Dead() { return typeof(Only).Name + typeof(Lib.Spare).Name; } }", "lib.dll", "features.dll", "lib2.dll");
            w.Write("link.xml", @"<linker><assembly fullname='features'><type fullname='Lib.Etw' feature='etw'/>
<type fullname='Lib.Com' feature='com'/><type fullname='Lib.Sre' feature='sre'/></assembly></linker>");
        }

        // Editor options: core linked, no i18n, security stripped, deterministic mvid; etw features dropped off Windows.
        [Theory]
        [InlineData("Linux", false)]
        [InlineData("Windows", true)]
        public void EditorOptionsSetTheEditorsLink(string platform, bool etw)
        {
            using (var w = new Workspace())
            {
                Prepare(w);

                var result = w.Link("-d=.", "-a=prog.exe", "-x=link.xml", "--use-editor-options", "--dotnetprofile=unityaot", "--dotnetruntime=mono", "--platform=" + platform);

                Assert.True(result.ExitCode == 0, result.Output);
                var files = Directory.GetFiles(w.Out).Select(Path.GetFileName).ToArray();
                Assert.Contains("mscorlib.dll", files);
                Assert.DoesNotContain("lib2.dll", files);
                Assert.DoesNotContain(files, f => f.StartsWith("I18N"));
                var features = Names(w.Output("features.dll"));
                Assert.Contains("Lib.Com", features);
                Assert.Contains("Lib.Sre", features);
                Assert.Equal(etw, features.Contains("Lib.Etw"));
                var prog = w.Output("prog.exe");
                Assert.Empty(prog.EntryPoint.CustomAttributes);
                Assert.NotEqual(ModuleDefinition.ReadModule(w.In("prog.exe")).Mvid, prog.MainModule.Mvid);
                Assert.Equal("hello 42\n", RunLinked(w, "prog.exe"));
            }
        }

        // Dots options: predictable output (no assembly deleted), used attributes only, il2cpp by default (sre dropped).
        [Fact]
        public void DotsOptionsSetTheDotsLink()
        {
            using (var w = new Workspace())
            {
                Prepare(w);

                var result = w.Link("-d=.", "-a=prog.exe", "-x=link.xml", "--use-dots-options", "--dotnetprofile=unityaot");

                Assert.True(result.ExitCode == 0, result.Output);
                var files = Directory.GetFiles(w.Out).Select(Path.GetFileName).ToArray();
                Assert.Contains("lib2.dll", files);
                Assert.DoesNotContain(files, f => f.StartsWith("I18N"));
                var features = Names(w.Output("features.dll"));
                Assert.Contains("Lib.Etw", features);
                Assert.Contains("Lib.Com", features);
                Assert.DoesNotContain("Lib.Sre", features);
                Assert.DoesNotContain("Lib.TagAttribute", Names(w.Output("lib.dll")));
            }
        }

        // The profile's folders (ALRETRO_PROFILES_DIR/<profile>) are searched; its descriptors (ALRETRO_DESCRIPTORS_DIR/<profile>,
        // /<runtime>, /default for the conservative rule set only) root what they name.
        [Fact]
        public void ProfileSearchDirsAndDescriptors()
        {
            using (var w = new Workspace())
            {
                Prepare(w);
                foreach (var dir in new[] { "", "mono", "il2cpp", "default" })
                    Directory.CreateDirectory(w.In("desc", "unityaot", dir));
                Directory.CreateDirectory(w.In("prof", "unityaot"));
                File.Move(w.In("features.dll"), w.In("prof", "unityaot", "features.dll"));
                var xml = "<linker><assembly fullname='features'><type fullname='Lib.{0}'/></assembly></linker>";
                w.Write("desc/unityaot/features.xml", string.Format(xml, "Etw"));
                w.Write("desc/unityaot/mono/features.xml", string.Format(xml, "Com"));
                w.Write("desc/unityaot/il2cpp/features.xml", string.Format(xml, "Sre"));
                w.Write("desc/unityaot/default/features.xml", string.Format(xml, "Spare"));

                var result = w.Execute("env", $"ALRETRO_PROFILES_DIR={w.In("prof")} ALRETRO_DESCRIPTORS_DIR={w.In("desc")} mono {Workspace.AlreTroExe} -d={Workspace.ClassLibDir} " +
                    $"--out={w.Out} -a=prog.exe --dotnetprofile=unityaot --dotnetruntime=mono --rule-set=aggressive --include-profile-search-dirs --include-profile-descriptors");

                Assert.True(result.ExitCode == 0, result.Output);
                var features = Names(w.Output("features.dll"));
                Assert.Contains("Lib.Etw", features);
                Assert.Contains("Lib.Com", features);
                Assert.DoesNotContain("Lib.Sre", features);
                Assert.DoesNotContain("Lib.Spare", features);
            }
        }
    }
}
