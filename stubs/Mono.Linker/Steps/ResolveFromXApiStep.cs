// Stands in for Mono.Linker.Steps.ResolveFromXApiStep: roots the API a mono-api-info file lists.
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXApiStep : BaseStep
    {
        readonly XPathDocument _document;

        public ResolveFromXApiStep(XPathDocument document)
        {
            _document = document;
        }

        protected override void Process()
        {
            foreach (XPathNavigator assemblyNav in _document.CreateNavigator().Select("/assemblies/assembly"))
            {
                var assembly = Context.Resolve(AssemblyNameReference.Parse(assemblyNav.GetAttribute("name", "")));
                foreach (XPathNavigator nsNav in assemblyNav.Select("namespaces/namespace"))
                {
                    var ns = nsNav.GetAttribute("name", "");
                    foreach (XPathNavigator classNav in nsNav.Select("classes/class"))
                        ProcessClass(assembly, classNav, ns.Length == 0 ? "" : ns + ".");
                }
            }
        }

        void ProcessClass(AssemblyDefinition assembly, XPathNavigator nav, string prefix)
        {
            var name = prefix + nav.GetAttribute("name", "");
            var type = assembly.MainModule.GetType(name);
            if (type == null)
            {
                Context.LogMessage($"Could not find the type {name} of the API file in {assembly.Name.Name}");
                return;
            }

            Roots.Type(Annotations, type, TypePreserve.Nothing);
            foreach (XPathNavigator member in nav.Select("methods/method|constructors/constructor|fields/field|properties/property|events/event"))
            {
                // Methods are listed as "Name(Parameter types)", nested types with '+' and generic arguments in []:
                // only the overload with those parameter types is kept.
                var listed = member.GetAttribute("name", "");
                var memberName = listed;
                if (memberName.Contains("("))
                    memberName = memberName.Substring(0, memberName.IndexOf('(')).Split(' ').Last();
                var kind = member.LocalName;
                foreach (var field in type.Fields.Where(f => kind == "field" && f.Name == memberName))
                    Annotations.Mark(field);
                foreach (var method in type.Methods.Where(m => (kind == "method" || kind == "constructor") && m.Name == memberName
                    && listed.EndsWith($"({string.Join(", ", m.Parameters.Select(p => p.ParameterType.FullName.Replace('/', '+').Replace('<', '[').Replace('>', ']')))})")))
                    Roots.Method(Annotations, method);
                foreach (var property in type.Properties.Where(p => kind == "property" && p.Name == memberName))
                {
                    Annotations.Mark(property);
                    RootAll(property.GetMethod, property.SetMethod);
                }
                foreach (var @event in type.Events.Where(e => kind == "event" && e.Name == memberName))
                {
                    Annotations.Mark(@event);
                    RootAll(@event.AddMethod, @event.RemoveMethod);
                }
            }

            foreach (XPathNavigator nested in nav.Select("classes/class"))
                ProcessClass(assembly, nested, name + "/");
        }

        void RootAll(params MethodDefinition[] methods)
        {
            foreach (var method in methods.Where(m => m != null))
                Roots.Method(Annotations, method);
        }
    }
}
