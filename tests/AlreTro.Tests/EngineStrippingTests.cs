using System.IO;
using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class EngineStrippingTests
    {
        const string Stripping = "--enable-engine-module-stripping";

        // A fake engine: a core module, four module assemblies with one UnityEngine.Object each, and the UnityEngine facade
        // forwarding to them; prog.exe uses the physics module. Writes the modules asset and the editor's scene data.
        static void Build(Workspace w, string modules, string scenes)
        {
            var refs = new[] { "UnityEngine.CoreModule.dll" };
            w.Compile(refs[0], "[assembly: UnityEngine.UnityEngineModuleAssembly] namespace UnityEngine { public class UnityEngineModuleAssembly : System.Attribute { } public class Object { } }"
                + " namespace UnityEngine.Scripting { public class RequiredByNativeCodeAttribute : System.Attribute { } }");
            var forwards = "";
            foreach (var (module, type, extra) in new[] { ("Physics", "Rigidbody", ""), ("Audio", "AudioSource", ""), ("VR", "XRDevice", ""),
                ("Video", "VideoPlayer", "[UnityEngine.Scripting.RequiredByNativeCode] public static void FromNative() { }") })
            {
                w.Compile($"UnityEngine.{module}Module.dll", $"[assembly: UnityEngine.UnityEngineModuleAssembly] namespace UnityEngine {{ public class {type} : Object {{ public void Use() {{ }} {extra} }} }}", refs);
                forwards += $"[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(UnityEngine.{type}))]";
                refs = new[] { refs[0], $"UnityEngine.{module}Module.dll" }.Concat(refs.Skip(1)).ToArray();
            }
            w.Compile("UnityEngine.dll", forwards, refs);
            w.Compile("prog.exe", "class P { static void Main() { new UnityEngine.Rigidbody().Use(); } }", "UnityEngine.CoreModule.dll", "UnityEngine.PhysicsModule.dll");
            w.Write("modules.json", "{\"modules\": [" + modules + "]}");
            w.Write("editor.json", "{\"typesInScenes\": [" + scenes + "]}");
        }

        static Result Link(Workspace w, params string[] args)
        {
            var result = w.Link(new[] { "--include-assembly=prog.exe", "-d=.", Stripping, "--engine-modules-asset-file=modules.json", "--editor-data-file=editor.json" }.Concat(args).ToArray());
            Assert.True(result.ExitCode == 0, result.Output);
            return result;
        }

        static bool Kept(Workspace w, string module) => File.Exists(Path.Combine(w.Out, $"UnityEngine.{module}Module.dll"));

        // The module's entry in LinkerToEditorData.json, up to the end of its reasons; null when the module is not listed.
        static string Reasons(Workspace w, string module)
        {
            var json = File.ReadAllText(Path.Combine(w.Out, "LinkerToEditorData.json"));
            var at = json.IndexOf("{\"name\":\"" + module + "\",\"assembly\"");
            return at < 0 ? null : json.Substring(at, json.IndexOf("]}", at) - at);
        }

        [Fact]
        public void UnusedModulesAreRemovedAndTheKeptOnesListedForTheEditor()
        {
            using (var w = new Workspace())
            {
                Build(w, "{\"name\": \"Physics\"}, {\"name\": \"Audio\"}, {\"name\": \"Video\"}",
                    "{\"managedAssemblyName\": \"\", \"fullManagedTypeName\": \"\", \"moduleName\": \"Audio\"}");
                Link(w);

                Assert.True(Kept(w, "Physics"));
                Assert.Contains("\"reason\":\"IsUnityObjectAndMemberMarked\",\"source\":\"System.Void UnityEngine.Rigidbody::", Reasons(w, "Physics"));
                // Kept by a native-only scene entry alone: no type of the module is marked, its assembly must stay all the same.
                Assert.True(Kept(w, "Audio"));
                Assert.Contains("\"reason\":\"InScene\"", Reasons(w, "Audio"));
                Assert.Contains("\"reason\":\"ModuleReference\",\"source\":\"Physics\"", Reasons(w, "Core"));
                Assert.False(Kept(w, "Video"));
                Assert.Null(Reasons(w, "Video"));
                Assert.Contains("{\"name\":\"UnityEngine.Rigidbody\",\"assembly\":\"UnityEngine.PhysicsModule\",\"module\":\"Physics\"}", File.ReadAllText(Path.Combine(w.Out, "LinkerToEditorData.json")));
            }
        }

        // Dependencies of the modules asset and non-strippable modules are kept (with the latter's [RequiredByNativeCode]
        // members); a special module stays out while its flag is off, even in a scene, and is kept with it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DependenciesNonStrippableAndFlaggedModules(bool enableVR)
        {
            using (var w = new Workspace())
            {
                Build(w, "{\"name\": \"Physics\", \"dependencies\": [\"Audio\"]}, {\"name\": \"Audio\"}, {\"name\": \"Video\", \"strippable\": false}, {\"name\": \"VR\"}",
                    "{\"managedAssemblyName\": \"UnityEngine.VRModule.dll\", \"fullManagedTypeName\": \"UnityEngine.XRDevice\", \"moduleName\": \"VR\"}");
                Link(w, enableVR ? new[] { "--engine-stripping-flag=EnableVR" } : new string[0]);

                Assert.True(Kept(w, "Audio"));
                Assert.Contains("\"reason\":\"ModuleReference\",\"source\":\"Physics\"", Reasons(w, "Audio"));
                Assert.Contains("\"reason\":\"NonstrippableModule\"", Reasons(w, "Video"));
                var video = w.Output("UnityEngine.VideoModule.dll").MainModule.GetType("UnityEngine.VideoPlayer");
                Assert.Contains("FromNative", video.Methods.Select(m => m.Name));
                Assert.DoesNotContain("Use", video.Methods.Select(m => m.Name));
                Assert.Equal(enableVR, Kept(w, "VR"));
                if (enableVR)
                    Assert.Contains("\"reason\":\"EditorSetting\",\"source\":\"EnableVR\"", Reasons(w, "VR"));
                else
                    Assert.Null(Reasons(w, "VR"));
            }
        }

        [Theory]
        [InlineData("--engine-modules-asset-file=none.json --editor-data-file=editor.json", "System.IO.FileNotFoundException: Missing file : none.json")]
        [InlineData("--engine-modules-asset-file=modules.json --editor-data-file=none.json", "System.IO.FileNotFoundException: Missing file : none.json")]
        [InlineData("--engine-modules-asset-file=modules.json", "EngineModuleStrippingException: Engine module stripping requires --editor-data-file")]
        [InlineData("--engine-modules-asset-file=bad.json --editor-data-file=editor.json", "EngineModuleStrippingException: Could not read bad.json")]
        public void MissingOrUnreadableFilesStopTheRun(string files, string error)
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", "class P { static void Main() { } }");
                w.Write("modules.json", "{\"modules\": []}");
                w.Write("editor.json", "{\"typesInScenes\": []}");
                w.Write("bad.json", "{\"modules\": 3}");
                var result = w.Link(new[] { "--include-assembly=prog.exe", Stripping }.Concat(files.Split(' ')).ToArray());

                Assert.NotEqual(0, result.ExitCode);
                Assert.Contains(error, result.Output);
            }
        }
    }
}
