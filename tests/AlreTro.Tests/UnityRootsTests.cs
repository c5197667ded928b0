using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class UnityRootsTests
    {
        // None when the assembly is not in the output.
        static string[] Members(Workspace w, string file) => File.Exists(w.In("out", file)) ? LinkXmlTests.Members(w.Output(file)) : new string[0];

        // Game.dll is the root assembly; Other.dll, a user assembly it references, has a MonoBehaviour of its own.
        [Theory]
        [InlineData("UltraConservative", true, true, true, true)]
        [InlineData("LessConservative", false, false, true, true)]
        [InlineData("RootMonoBehaviours", false, false, true, false)]
        [InlineData("TypesInScenes", false, false, false, false)]
        public void RootStrategies(string strategy, bool helper, bool emptyMethod, bool behaviour, bool otherBehaviour)
        {
            using (var w = new Workspace())
            {
                FakeUnityEngine.Compile(w);
                w.Compile("Other.dll", "public class Util { public static void X() {} } public class OtherBehaviour : UnityEngine.MonoBehaviour {}", "UnityEngine.dll");
                w.Compile("Game.dll", @"using UnityEngine;
public class Player : MonoBehaviour { public int Health; [SerializeField] int _speed; int _hidden; void Update() { _hidden = _speed; } void Empty() {} }
public class Config : ScriptableObject { float _value; }
public class Helper { public static void H() { Util.X(); } }", "UnityEngine.dll", "Other.dll");

                var result = w.Link("-d=.", "--include-unity-root-assembly=Game.dll", "--unity-root-strategy=" + strategy);

                Assert.True(result.ExitCode == 0, result.Output);
                var game = Members(w, "Game.dll");
                Assert.Equal(helper, game.Contains("Helper"));
                Assert.Equal(emptyMethod, game.Contains("Player::Empty()"));
                Assert.Equal(otherBehaviour, Members(w, "Other.dll").Contains("OtherBehaviour"));
                Assert.Equal(behaviour, game.Contains("Player"));
                if (behaviour)
                {
                    foreach (var kept in new[] { "Player::Health", "Player::_speed", "Player::_hidden", "Player::Update()", "Config::_value", "Config::.ctor()" })
                        Assert.Contains(kept, game);
                }
            }
        }

        static readonly string[] LinkTimeAttributes = { "UnityEngine.Scripting.PreserveAttribute", "UnityEngine.RuntimeInitializeOnLoadMethodAttribute",
            "UnityEngine.SerializeField", "UnityEngine.SerializeReference",
            "UnityEngine.Scripting.RequiredByNativeCodeAttribute", "UnityEngine.Scripting.UsedByNativeCodeAttribute" };

        // The attributes used anywhere in an output assembly.
        static string[] Attributes(AssemblyDefinition assembly) => new ICustomAttributeProvider[] { assembly }
            .Concat(assembly.MainModule.GetTypes().SelectMany(t => new ICustomAttributeProvider[] { t }.Concat(t.Methods).Concat(t.Fields)))
            .SelectMany(p => p.CustomAttributes).Select(a => a.AttributeType.FullName).ToArray();

        // Lib.dll (linked, referenced by Game.exe) roots by engine attributes; the engine-side attributes go unless kept. Under
        // --used-attrs-only an attribute whose type is used nowhere else goes, unless its type has [RequireAttributeUsages].
        [Theory]
        [InlineData("--keep-link-time-attributes")]
        [InlineData("--used-attrs-only")]
        public void EngineAttributesRootAndGo(string option)
        {
            using (var w = new Workspace())
            {
                FakeUnityEngine.Compile(w);
                w.Compile("UnityEngine.NativeModule.dll", @"using UnityEngine.Scripting;
[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine { public class Hooks { [UsedByNativeCode] public static void Touch() {} [RequiredByNativeCode] static void N() {} [RequiredByNativeCode] int F;
[RequiredByNativeCode(true)] static void Opt() {} [RequiredByNativeCode(Optional = true)] static void Opt2() {} } }", "UnityEngine.dll");
                w.Compile("Lib.dll", @"using System; using UnityEngine; using UnityEngine.Scripting;
[assembly: AlwaysLinkAssembly]
[Preserve] public class Kept {}
public class Partly { [Preserve] public void Pm() {} public void Gone() {} [Preserve] public int Pf; }
public class Init { [RuntimeInitializeOnLoadMethod] static void OnLoad() {} }
public interface IWanted {} public interface IOther {}
[RequiredInterface(typeof(IWanted))] public class Impl : IWanted, IOther { public static void S() {} }
public class Members { [RequiredMember] public void Rm() {} public void NotRm() {} public static void S() {} }
[RequireAttributeUsages] public class TagAttribute : Attribute {} public class PlainAttribute : Attribute {}
public class Tagged { [Tag] public static void A() {} [Plain] public static void B() {} }
public class Sub : ISubsystem { public static void S() {} }
public class Behaviour : MonoBehaviour { [SerializeField] int _a; [SerializeReference] object _b; }
public class Unused {}
public static class Use { public static void Go() { Impl.S(); Members.S(); Tagged.A(); Tagged.B(); Sub.S(); Hooks.Touch(); } }", "UnityEngine.dll", "UnityEngine.NativeModule.dll");
                w.Compile("Game.exe", "class Program { static void Main() { Use.Go(); } }", "Lib.dll");
                w.Compile("Always.dll", "[assembly: UnityEngine.Scripting.AlwaysLinkAssembly] public class A {}", "UnityEngine.dll");
                w.Compile("Never.dll", "public class N {}");

                var result = w.Link("-d=.", "--include-unity-root-assembly=Game.exe,Always.dll,Never.dll", "--unity-root-strategy=LessConservative", option);

                Assert.True(result.ExitCode == 0, result.Output);
                var lib = Members(w, "Lib.dll");
                foreach (var kept in new[] { "Kept::.ctor()", "Partly::Pm()", "Partly::Pf", "Init::OnLoad()", "Members::Rm()", "Sub::.ctor()", "Behaviour::_b" })
                    Assert.Contains(kept, lib);
                foreach (var gone in new[] { "Partly::Gone()", "Members::NotRm()", "Unused" })
                    Assert.DoesNotContain(gone, lib);
                Assert.Equal(new[] { "IWanted" }, w.Output("Lib.dll").MainModule.GetType("Impl").Interfaces.Select(i => i.InterfaceType.FullName));
                var hooks = Members(w, "UnityEngine.NativeModule.dll");
                Assert.Contains("UnityEngine.Hooks::N()", hooks);
                Assert.Contains("UnityEngine.Hooks::F", hooks);
                Assert.DoesNotContain("UnityEngine.Hooks::Opt()", hooks);
                Assert.DoesNotContain("UnityEngine.Hooks::Opt2()", hooks);
                Assert.Contains("UnityEngine.Object::m_CachedPtr", Members(w, "UnityEngine.dll"));
                Assert.Contains("<Module>", Members(w, "Always.dll"));
                Assert.Empty(Members(w, "Never.dll"));

                var attributes = new[] { "Lib.dll", "Always.dll", "UnityEngine.NativeModule.dll" }.SelectMany(f => Attributes(w.Output(f))).ToArray();
                var keep = option == "--keep-link-time-attributes";
                Assert.Equal(keep ? LinkTimeAttributes : new string[0], LinkTimeAttributes.Intersect(attributes));
                Assert.Contains("TagAttribute", attributes);
                Assert.Equal(keep, attributes.Contains("PlainAttribute"));
                foreach (var control in new[] { "RequiredInterface", "RequiredMember", "RequireAttributeUsages" })
                    Assert.DoesNotContain($"UnityEngine.Scripting.{control}Attribute", attributes);
            }
        }

        // With the engine linked too, each use of a link-time attribute or stripping control goes unless the extensions keep it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LinkTimeAttributesGoPerUse(bool keep)
        {
            using (var w = new Workspace())
            {
                FakeUnityEngine.Compile(w);
                w.Compile("Game.exe", @"using UnityEngine; using UnityEngine.Scripting;
[assembly: AlwaysLinkAssembly]
public interface IWanted {}
[RequiredInterface(typeof(IWanted))] public class Impl : IWanted { [RequiredMember] public void Rm() {} }
public class Player : MonoBehaviour { [SerializeField] int _speed; [Preserve] public void P() {} }
class Program { static void Main() { new Impl(); } }", "UnityEngine.dll");

                var args = new[] { "-d=.", "--include-unity-root-assembly=Game.exe", "--unity-root-strategy=LessConservative", "--include-unity-engine" };
                var result = w.Link(keep ? args.Concat(new[] { "--keep-link-time-attributes" }).ToArray() : args);

                Assert.True(result.ExitCode == 0, result.Output);
                var expected = keep ? new[] { "UnityEngine.Scripting.AlwaysLinkAssemblyAttribute", "UnityEngine.Scripting.PreserveAttribute", "UnityEngine.SerializeField" } : new string[0];
                Assert.Equal(expected, Attributes(w.Output("Game.exe")).Where(a => a.StartsWith("UnityEngine")));
            }
        }

        // An extension's "keep" holds under --used-attrs-only, although nothing else uses the attribute's type.
        [Fact]
        public void UsedAttrsOnlyKeepsWhatAnExtensionKeeps()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", @"class MonoPInvokeCallbackAttribute : System.Attribute { public MonoPInvokeCallbackAttribute(System.Type t) {} }
class Program { delegate void Cb(); [MonoPInvokeCallback(typeof(Cb))] static void Callback() {} static void Main() { Callback(); } }");

                var result = w.Link("--include-assembly=prog.exe", "--used-attrs-only");

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Contains("MonoPInvokeCallbackAttribute", Attributes(w.Output("prog.exe")));
            }
        }

        // Windows.dll becomes lib/Windows.winmd, its namespaced types Windows Runtime ones, and G.exe becomes Game.exe, referring to it as such.
        static void MakeWindowsRuntime(Workspace w, bool managed)
        {
            Directory.CreateDirectory(w.In("lib"));
            using (var winmd = AssemblyDefinition.ReadAssembly(w.In("Windows.dll")))
            {
                winmd.MainModule.MetadataKind = managed ? MetadataKind.ManagedWindowsMetadata : MetadataKind.WindowsMetadata;
                winmd.MainModule.RuntimeVersion = managed ? "WindowsRuntime 1.4;CLR v4.0.30319" : "WindowsRuntime 1.4";
                foreach (var type in winmd.MainModule.Types.Where(t => t.Namespace != ""))
                    type.IsWindowsRuntime = true;
                winmd.Write(w.In("lib", "Windows.winmd"));
            }
            using (var game = AssemblyDefinition.ReadAssembly(w.In("G.exe")))
            {
                game.MainModule.AssemblyReferences.Single(r => r.Name == "Windows").IsWindowsRuntime = true;
                game.Write(w.In("Game.exe"));
            }
            File.Delete(w.In("Windows.dll"));
            // The Windows metadata is read with the references of its projections, two of which Mono does not have.
            foreach (var name in new[] { "System.Runtime.WindowsRuntime", "System.Runtime.WindowsRuntime.UI.Xaml" })
                AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new System.Version()), name, ModuleKind.Dll).Write(w.In("lib", name + ".dll"));
        }

        // A reference flagged as Windows Runtime finds its .winmd; the .NET type that a kept WinRT type stands for stays, and back.
        [Fact]
        public void WindowsRuntimeReferencesAndProjections()
        {
            using (var w = new Workspace())
            {
                w.Compile("Windows.dll", "namespace Windows.UI.Xaml.Input { public interface ICommand {} } namespace Windows.UI.Xaml.Data { public interface INotifyPropertyChanged {} }");
                w.Compile("G.exe", @"class Cmd : Windows.UI.Xaml.Input.ICommand {}
class Model : System.ComponentModel.INotifyPropertyChanged { public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged; }
class Program { static void Main() { object a = new Cmd(); object b = new Model(); } }", "Windows.dll");
                MakeWindowsRuntime(w, true);

                var result = w.Link("-d=lib", "-d=" + Path.Combine(Workspace.ClassLibDir, "Facades"), "--include-assembly=Game.exe", "-c=link");

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.NotNull(w.Output("System.dll").MainModule.GetType("System.Windows.Input.ICommand"));
                Assert.NotNull(w.Output("Windows.winmd").MainModule.GetType("Windows.UI.Xaml.Data.INotifyPropertyChanged"));
            }
        }

        // An activatable class keeps its factory method, whose parameter may be the underlying type of the constructor's enum.
        // Linked with the class libraries (-c=link), the facades go while the types Cecil projects for Windows metadata keep their scope.
        [Fact]
        public void WindowsRuntimeFactoryOfAConstructorTakingAnEnum()
        {
            using (var w = new Workspace())
            {
                w.Compile("Windows.dll", @"namespace Windows.Foundation.Metadata { public class ActivatableAttribute : System.Attribute { public ActivatableAttribute(System.Type factory, uint version) {} } }
namespace Windows.Demo { public enum Kind { A } public interface IWidgetFactory { Widget CreateInstance(int kind); }
[Windows.Foundation.Metadata.Activatable(typeof(IWidgetFactory), 1)] public class Widget { public Widget(Kind kind) {} } }");
                w.Compile("G.exe", "class Program { static void Main() { object w = new Windows.Demo.Widget(Windows.Demo.Kind.A); } }", "Windows.dll");
                MakeWindowsRuntime(w, false);

                var result = w.Link("-d=lib", "-d=" + Path.Combine(Workspace.ClassLibDir, "Facades"), "--include-assembly=Game.exe", "-c=link");

                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Contains(w.Output("Windows.winmd").MainModule.GetType("Windows.Demo.IWidgetFactory").Methods, m => m.Name == "CreateInstance");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SkipUnresolvedStubsWhatIsMissing(bool skip)
        {
            using (var w = new Workspace())
            {
                w.Compile("Dep.dll", "public class Dep { public static void Ok() {} public static void Old() {} } public class Gone {}");
                w.Compile("prog.exe", @"class P { static void Main() { Dep.Ok(); try { Dep.Old(); } catch (System.Exception e) { System.Console.WriteLine(e.Message); }
try { G(); } catch (System.Exception e) { System.Console.WriteLine(e.GetType().Name); } } static object G() { return new Gone(); } }", "Dep.dll");
                w.Compile("Dep.dll", "public class Dep { public static void Ok() {} }");

                var result = w.Link(skip ? new[] { "--include-assembly=prog.exe", "--skip-unresolved" } : new[] { "--include-assembly=prog.exe" });

                if (!skip)
                {
                    Assert.NotEqual(0, result.ExitCode);
                    Assert.Contains("Dep::Old()", result.Output);
                    return;
                }
                Assert.True(result.ExitCode == 0, result.Output);
                Assert.Contains("Unresolved type Gone", result.Output);
                Assert.Equal(new[] { "Error: called method that could not be resolved at link time: System.Void Dep::Old()", "TypeLoadException" },
                    w.RunOutput("prog.exe").Output.Trim().Split('\n'));
            }
        }

        [Fact]
        public void SkipUnresolvedStubsAGenericTypesMethodOnce()
        {
            using (var w = new Workspace())
            {
                w.Compile("Dep.dll", "public interface IBox<T> { T Get(); T Old(T x); } public class Cell<T> { public T Peek() { return default(T); } }");
                w.Compile("prog.exe", @"using System; class Gen<T> : IBox<T> { public T Get() { return default(T); } public T Old(T x) { return x; } }
class P { static void Main() { IBox<int> a = new Gen<int>(); IBox<string> b = new Gen<string>(); Console.WriteLine(""start"");
try { a.Old(1); } catch (Exception e) { Console.WriteLine(e.Message); } try { b.Old(""x""); } catch (Exception e) { Console.WriteLine(e.Message); }
try { new Cell<int>().Peek(); } catch (Exception e) { Console.WriteLine(e.Message); } try { new Cell<string>().Peek(); } catch (Exception e) { Console.WriteLine(e.Message); } } }", "Dep.dll");
                w.Compile("Dep.dll", "public interface IBox<T> { T Get(); } public class Cell<T> {}");

                var result = w.Link("--include-assembly=prog.exe", "--skip-unresolved");

                Assert.True(result.ExitCode == 0, result.Output);
                var message = "Error: called method that could not be resolved at link time: ";
                Assert.Equal(new[] { "start", message + "!0 IBox`1::Old(!0)", message + "!0 IBox`1::Old(!0)", message + "!0 Cell`1::Peek()", message + "!0 Cell`1::Peek()" },
                    w.RunOutput("prog.exe").Output.Trim().Split('\n'));
            }
        }
    }
}
