using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace AlreTro.Tests
{
    public class LinkXmlTests
    {
        // The types and members of an output assembly: "N.T", "N.T::F", "N.T::P", "N.T::M(Int32)".
        internal static string[] Members(AssemblyDefinition assembly) => assembly.MainModule.GetTypes().SelectMany(t => new[] { t.FullName }
            .Concat(t.Fields.Select(f => t.FullName + "::" + f.Name))
            .Concat(t.Properties.Select(p => t.FullName + "::" + p.Name))
            .Concat(t.Methods.Select(m => $"{t.FullName}::{m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.Name))})"))).ToArray();

        [Fact]
        public void LinkXmlKeepsWhatItNames()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", @"namespace L {
public class All { public int F; public void M() {} }
public class Fields { public int F; public void M() {} }
public class Methods { public int F; public void M() {} }
public class Nothing { public int F; public void M() {} }
public class ByName { public int F, G; public void M() {} public void M2() {} public string S { get; set; } }
public class BySig { public void M(int a) {} public void M(string a) {} public int F; public long F2; }
public class Optional { public int F; }
public class OptionalUsed { public int F; }
public class Foo {} public class Bar {} public class Unused {} public class Wild1 {} public class Wild2 {} }
namespace NS { public class InNs { public void M() {} } }");
                w.Compile("whole.dll", "public class W { public static void U() {} public void M() {} }");
                w.Compile("prog.exe", "class P { static void Main() { new L.OptionalUsed(); W.U(); } }", "lib.dll", "whole.dll");
                w.Write("link.xml", @"<linker><assembly fullname='lib'>
<type fullname='L.All' preserve='all'/><type fullname='L.Fields' preserve='fields'/>
<type fullname='L.Methods' preserve='methods'/><type fullname='L.Nothing' preserve='nothing'/>
<type fullname='L.ByName'><field name='G'/><method name='M2'/><property name='S' accessors='get'/></type>
<type fullname='L.BySig'><method signature='System.Void M(System.String)'/><field signature='System.Int64 F2'/></type>
<type fullname='L.Optional' required='false'/><type fullname='L.OptionalUsed' required='false'/>
<type fullname='L.Foo' feature='foo'/><type fullname='L.Bar' feature='bar'/><namespace fullname='NS'/><type fullname='L.Wild*'/>
</assembly><assembly fullname='whole'/></linker>");

                var result = w.Link("-d=.", "--include-assembly=prog.exe", "--include-link-xml=link.xml", "--disable-preserve-feature=foo");

                Assert.True(result.ExitCode == 0, result.Output);
                var members = Members(w.Output("lib.dll"));
                foreach (var kept in new[] { "L.All::F", "L.All::M()", "L.Fields::F", "L.Methods::M()", "L.Nothing", "L.ByName::G", "L.ByName::M2()",
                    "L.ByName::get_S()", "L.BySig::M(String)", "L.BySig::F2", "L.OptionalUsed::F", "L.Bar", "NS.InNs::M()", "L.Wild1", "L.Wild2" })
                    Assert.Contains(kept, members);
                Assert.Contains("W::M()", Members(w.Output("whole.dll")));
                foreach (var gone in new[] { "L.Fields::M()", "L.Methods::F", "L.Nothing::F", "L.Nothing::M()", "L.ByName::F", "L.ByName::M()",
                    "L.ByName::set_S(String)", "L.BySig::M(Int32)", "L.BySig::F", "L.Optional", "L.Foo", "L.Unused" })
                    Assert.DoesNotContain(gone, members);
            }
        }

        [Theory]
        [InlineData(null, true, false)]
        [InlineData("--disable-embedded-link-xml", false, true)]
        [InlineData("--disable-strip-resources", true, true)]
        public void EmbeddedLinkXmlIsAppliedAndStripped(string option, bool applied, bool resourceKept)
        {
            using (var w = new Workspace())
            {
                w.Write("descriptor.xml", "<linker><assembly fullname='lib'><type fullname='Kept'/></assembly></linker>");
                w.Execute("mcs", "-target:library -out:lib.dll -resource:descriptor.xml,lib.xml " + w.Write("lib.cs", "public class Kept {} public class Used { public static void U() {} }"));
                w.Compile("prog.exe", "class P { static void Main() { Used.U(); } }", "lib.dll");

                var result = w.Link(new[] { "--include-assembly=prog.exe", option }.Where(a => a != null).ToArray());

                Assert.True(result.ExitCode == 0, result.Output);
                var lib = w.Output("lib.dll");
                Assert.Equal(applied, Members(lib).Contains("Kept"));
                Assert.Equal(resourceKept, lib.MainModule.Resources.Any(r => r.Name == "lib.xml"));
            }
        }

        [Fact]
        public void DescriptorFolderRootsAndStubs()
        {
            using (var w = new Workspace())
            {
                w.Compile("lib.dll", @"namespace L {
public class S { public static string Heavy() { return Dep.X(); } public static string Used() { return ""used""; } }
public class Dep { public static string X() { return ""x""; } }
public class T { public static string A() { return ""a""; } }
public class Desc { public void M() {} } }");
                w.Compile("prog.exe", @"class P { static void Main() { Run(L.S.Heavy); Run(L.S.Used); Run(L.T.A); }
static void Run(System.Func<string> f) { try { System.Console.WriteLine(f()); } catch (System.Exception e) { System.Console.WriteLine(e.Message); } } }", "lib.dll");
                Directory.CreateDirectory(w.In("desc"));
                w.Write("desc/lib.xml", @"<linker><assembly fullname='lib'><type fullname='L.Desc'/>
<type fullname='L.S'><method name='Heavy' stub='force'/><method name='Used' stub='ifnotused'/></type>
<type fullname='L.T' stub='force'/></assembly></linker>");

                var result = w.Link("--include-assembly=prog.exe", "-f=desc");

                Assert.True(result.ExitCode == 0, result.Output);
                var stubbed = "Error: called method that was explicitly stubbed by a link xml file";
                Assert.Equal(new[] { stubbed, "used", stubbed }, w.RunOutput("prog.exe").Output.Trim().Split('\n'));
                var members = Members(w.Output("lib.dll"));
                Assert.Contains("L.Desc::M()", members);
                Assert.DoesNotContain("L.Dep", members);
            }
        }

        [Fact]
        public void XApiKeepsTheListedApi()
        {
            using (var w = new Workspace())
            {
                w.Compile("api.dll", @"namespace A { public class Pub { public int F, G; public Pub(int x) {} public Pub() {} public void M(int a) {} public void M(string a) {} public void Hidden() {}
public string S { get; set; } public class Inner { public void I() {} public void J() {} } } public class NotListed {} }");
                // The shape mono-api-info writes.
                w.Write("api.xml", @"<assemblies><assembly name='api' version='0.0.0.0'><namespaces><namespace name='A'><classes>
<class name='Pub' type='class'><fields><field name='F' fieldtype='System.Int32'/></fields>
<constructors><constructor name='.ctor(System.Int32)'/></constructors><properties><property name='S' ptype='System.String'/></properties>
<methods><method name='M(System.Int32)' returntype='System.Void'/></methods>
<classes><class name='Inner' type='class'><methods><method name='I()' returntype='System.Void'/></methods></class></classes>
</class></classes></namespace></namespaces></assembly></assemblies>");

                var result = w.Link("-d=.", "--include-x-api=api.xml");

                Assert.True(result.ExitCode == 0, result.Output);
                var members = Members(w.Output("api.dll"));
                foreach (var kept in new[] { "A.Pub::F", "A.Pub::.ctor(Int32)", "A.Pub::M(Int32)", "A.Pub::get_S()", "A.Pub::set_S(String)", "A.Pub/Inner::I()" })
                    Assert.Contains(kept, members);
                foreach (var gone in new[] { "A.Pub::G", "A.Pub::.ctor()", "A.Pub::M(String)", "A.Pub::Hidden()", "A.Pub/Inner::J()", "A.NotListed" })
                    Assert.DoesNotContain(gone, members);
            }
        }
    }
}
