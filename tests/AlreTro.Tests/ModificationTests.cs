using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace AlreTro.Tests
{
    public class ModificationTests
    {
        // One method per feature; Bump() is the side effect that must survive every removal.
        const string Source = @"using System;
class Holder { int _v; public int V { get { return _v; } set { _v = value; } } }
class Never { public int Get() { return Program.Counter + 1; } }
static class Program
{
    public static int Counter;
    static void Empty() {}
    static void Take(int x) {}
    static int Const() { return 42; }
    static bool Flag() { return false; }
    static int Bump() { return ++Counter; }
    static void CallsEmpty() { Empty(); Take(Bump()); }
    static int Inlined() { return Const() + 1; }
    static int Getter(Holder h) { return h.V; }
    static void Setter(Holder h) { h.V = 5; }
    static int Compare(int a) { bool same = Const() == 42; return same ? a : -a; }
    static int Branch(int a) { if (Flag()) return -a; return a; }
    static int Stranded(int a) { int x = Const(); int y = Bump(); return a; }
    static void EmptyIf(int a) { if (a > 3) {} if (a > Bump()) {} }
    static void Scope() { try { Bump(); } finally { Empty(); } }
    static int Loop(int n) { int s = 0; for (int i = 0; i < n; i++) { Empty(); s += i; } return s; }
    static int Guarded(int a) { try { Empty(); if (Flag()) Console.WriteLine(); return 10 / a; } catch (DivideByZeroException) { return -1; } }
    static int UseNever(Never n) { return n == null ? 0 : n.Get(); }
    static void Main()
    {
        CallsEmpty();
        var h = new Holder();
        Setter(h);
        EmptyIf(1);
        Scope();
        Console.WriteLine(string.Join("","", Inlined(), Getter(h), Compare(3), Branch(4), Stranded(5), Loop(4), Guarded(0), Guarded(5), IntPtr.Size, UseNever(null), Counter));
    }
}";

        static MethodBody Body(TypeDefinition type, string name) => type.Methods.Single(m => m.Name == name).Body;

        static string Il(TypeDefinition type, string name) => string.Join("\n", Body(type, name).Instructions.Select(i => i.ToString().Substring(i.ToString().IndexOf(' ') + 1)));

        [Fact]
        public void Features_RewriteEachBodyAsNamed_AndTheLinkedProgramStillRuns()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var run = w.Link("--include-assembly=prog.exe", "--core-action=link", "--enable-feature-for-user=All", "--enable-feature-for-core=PlatformFixing,ArchitectureFixing",
                    "--platform=Windows", "--architecture=x86", "--allow-visibility-changes");
                Assert.True(run.ExitCode == 0, run.Output);
                // Unchanged but for IntPtr.Size, which the x86 target fixed to 4
                Assert.Equal("43,5,3,4,5,6,-1,2,4,0,4", w.RunOutput("prog.exe").Output.Trim());

                var prog = w.Output("prog.exe").MainModule;
                var p = prog.GetType("Program");
                Assert.Equal("call System.Int32 Program::Bump()\ncall System.Void Program::Take(System.Int32)\nret", Il(p, "CallsEmpty"));
                Assert.Equal("ldc.i4.s 42\nldc.i4.1\nadd\nret", Il(p, "Inlined"));
                Assert.Equal("ldarg.0\nret", Il(p, "Compare"));
                Assert.Equal("ldarg.0\nret", Il(p, "Branch"));
                Assert.Equal("call System.Int32 Program::Bump()\npop\nldarg.0\nret", Il(p, "Stranded"));
                Assert.Empty(Body(p, "Stranded").Variables);
                Assert.Equal("ldarg.0\ncall System.Int32 Program::Bump()\npop\npop\nret", Il(p, "EmptyIf"));
                Assert.Equal("call System.Int32 Program::Bump()\npop\nret", Il(p, "Scope"));
                Assert.False(Body(p, "Scope").HasExceptionHandlers);
                // The loop's branch into the removed call and the try that started at it now point at what follows it
                Assert.DoesNotContain("Empty", Il(p, "Loop"));
                var guarded = Body(p, "Guarded");
                Assert.Equal(guarded.Instructions[0], guarded.ExceptionHandlers.Single().TryStart);
                Assert.DoesNotContain("WriteLine", Il(p, "Guarded"));
                // Getter(h) was itself a getter once get_V was inlined, so it went into Main; the field was made public
                Assert.Contains("ldfld System.Int32 Holder::_v", Il(p, "Main"));
                Assert.Contains("stfld System.Int32 Holder::_v", Il(p, "Setter"));
                Assert.True(prog.GetType("Holder").Fields.Single().IsPublic);
                Assert.DoesNotContain(prog.GetTypes().SelectMany(t => t.Methods), m => m.Name == "get_V" || m.Name == "set_V" || m.Name == "Empty" || m.Name == "Const");
                // Never is never created: its method, still called, throws
                Assert.Contains("throw", Il(prog.GetType("Never"), "Get"));

                var corlib = w.Output("mscorlib.dll").MainModule;
                Assert.Equal("ldc.i4 4\nret", Il(corlib.GetType("System.IntPtr"), "get_Size"));
                Assert.Equal("ldc.i4.s 2\nret", Il(corlib.GetType("System.OperatingSystem"), "get_Platform"));
            }
        }

        // A getter is inlined only where its field can be read; a static getter keeps its object argument and drops the others.
        [Fact]
        public void InlineGetters_FollowTheFieldsAccess_AndKeepTheObjectOfAStaticGetter()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", @"using System;
class A { protected internal int pi = 1; private protected int pp = 2; public int v = 3; public int PI { get { return pi; } } public int PP { get { return pp; } } }
static class Program
{
    static int Field(A a, int unused) { return a.v; }
    static void Main() { var a = new A(); Console.WriteLine(a.PI + "","" + a.PP + "","" + Field(a, 7)); }
}");
                var run = w.Link("--include-assembly=prog.exe", "--enable-feature-for-user=InlineGetters");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal("1,2,3", w.RunOutput("prog.exe").Output.Trim());
                var main = Il(w.Output("prog.exe").MainModule.GetType("Program"), "Main");
                Assert.Contains("ldfld System.Int32 A::pi", main);
                Assert.Contains("callvirt System.Int32 A::get_PP()", main);
                Assert.Contains("ldloc.0\nldfld System.Int32 A::v", main);
            }
        }

        // Unsigned compares of constants fold by their unsigned values: -1 and a negative short form are the largest.
        [Fact]
        public void ConstantCompareReduction_FoldsUnsignedComparesByTheUnsignedValue()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", @"using System;
static class P
{
    static uint Max() { return 0xFFFFFFFF; }
    static uint One() { return 1; }
    static uint High() { return 0xFFFFFF80; }
    static uint Low() { return 100; }
    static bool Greater() { return Max() > One(); }
    static int Less() { if (High() < Low()) return 0; return 1; }
    static void Main() { Console.WriteLine(Greater() + "","" + Less()); }
}");
                var run = w.Link("--include-assembly=prog.exe", "--enable-feature-for-user=Inlining,ConstantCompareReduction,UnreachableBranchRemoval");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal("True,1", w.RunOutput("prog.exe").Output.Trim());
                Assert.DoesNotContain(w.Output("prog.exe").MainModule.GetType("P").Methods, m => m.Name == "Greater" || m.Name == "Less");
            }
        }

        // A try whose leave jumps elsewhere (break, continue) is not empty; an empty try/catch still goes, and Empty() with it.
        [Fact]
        public void EmptyScopeRemoval_KeepsATryThatLeavesElsewhere()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", @"using System;
static class P
{
    static void Nothing() {}
    static int Break(int k) { while (true) { try { Nothing(); break; } catch (Exception) { Console.WriteLine(""q""); } } return k; }
    static int Continue(int n) { int s = 0; for (int i = 0; i < n; i++) { try { Nothing(); } catch (Exception) { continue; } finally { Nothing(); } s += i; } return s; }
    static void Empty() { try { Nothing(); } catch (Exception) { Console.WriteLine(""c""); } }
    static void Main() { Empty(); Console.WriteLine(Break(3) + Continue(4)); }
}");
                var run = w.Link("--include-assembly=prog.exe", "--enable-feature-for-user=EmptyNonReturningMethodRemoval,EmptyScopeRemoval");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal("9", w.RunOutput("prog.exe").Output.Trim());
                Assert.DoesNotContain(w.Output("prog.exe").MainModule.GetType("P").Methods, m => m.Name == "Empty");
            }
        }

        // lib1 is loaded only by the [PreserveDependency] after the references were loaded; lib2 is known only as its reference.
        // Both must be registered to be modified: Seven() inlined into Value(), then Value() into Api.Run().
        [Fact]
        public void Features_ReachAnAssemblyLoadedLate_ThroughItsReferences()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib2.dll", "public static class Helper { public static int Value() { return Seven(); } static int Seven() { return 7; } }");
                w.Compile("lib1.dll", "public static class Api { public static void Run() { System.Console.WriteLine(Helper.Value()); } }", "lib2.dll");
                w.Compile("prog.exe", @"namespace System.Runtime.CompilerServices { class PreserveDependencyAttribute : Attribute { public PreserveDependencyAttribute(string m, string t, string a) {} } }
static class Program { [System.Runtime.CompilerServices.PreserveDependency(""Run"", ""Api"", ""lib1"")] static void Main() {} }");
                var run = w.Link("--include-assembly=prog.exe", "-d=.", "--enable-feature-for-user=Inlining");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.StartsWith("ldc.i4.7\n", Il(w.Output("lib1.dll").MainModule.GetType("Api"), "Run"));
            }
        }
    }
}
