using System.Linq;
using Xunit;

namespace AlreTro.Tests
{
    public class ReflectionTests
    {
        // Each member is reached only through a reflection call whose arguments are constants in the IL.
        const string Source = @"using System;
using System.Reflection;
class A { void Hidden() { Console.WriteLine(""hidden""); } public int Field; public int Prop { get; set; } public void Unused() {} }
class B { public B() { Console.WriteLine(""B""); } public void Unused() {} }
class C { public C(int x) { Console.WriteLine(""C"" + x); } }
class D { public static void Go() { Console.WriteLine(""go""); } }
class E { public void M1() {} public void M2() {} }
class Program
{
    static void Main()
    {
        typeof(A).GetMethod(""Hidden"", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new A(), null);
        Console.WriteLine(typeof(A).GetField(""Field"") != null && typeof(A).GetProperty(""Prop"") != null);
        Activator.CreateInstance<B>();
        typeof(C).GetConstructor(new[] { typeof(int) }).Invoke(new object[] { 3 });
        ((Action)Delegate.CreateDelegate(typeof(Action), typeof(D), ""Go""))();
        Console.WriteLine(typeof(E).GetMethods().Length);
    }
}";

        [Fact]
        public void ImprovedReflection_KeepsTheMembersNamedByReflectionCalls()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", Source);
                var run = w.Link("--include-assembly=prog.exe", "--enable-improved-reflection");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal("hidden\nTrue\nB\nC3\ngo\n6", w.RunOutput("prog.exe").Output.Trim().Replace("\r", ""));

                var module = w.Output("prog.exe").MainModule;
                string Members(string type) => string.Join(" ", module.GetType(type).Methods.Select(m => m.Name).Concat(module.GetType(type).Fields.Select(f => f.Name)));
                Assert.Equal(".ctor Hidden get_Prop set_Prop Field <Prop>k__BackingField", Members("A"));
                Assert.Equal(".ctor", Members("B"));
                Assert.Equal(".ctor", Members("C"));
                Assert.Equal("Go", Members("D"));
                Assert.Equal("M1 M2", Members("E"));
            }
        }

        // Type.GetType with a constant name keeps that type, also nested and with an assembly name, without improved reflection.
        [Fact]
        public void TypeGetTypeKeepsTheNamedType()
        {
            using (var w = new Workspace())
            {
                w.Compile("prog.exe", @"namespace Ns { class Name {} } class Outer { class Inner {} }
class Program { static void Main() { System.Console.WriteLine(System.Type.GetType(""Ns.Name"") != null && System.Type.GetType(""Outer+Inner, prog"", true) != null); } }");
                var run = w.Link("--include-assembly=prog.exe");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.Equal("True", w.RunOutput("prog.exe").Output.Trim());
            }
        }
    }
}
