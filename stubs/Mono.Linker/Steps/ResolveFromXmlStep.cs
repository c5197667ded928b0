// Stands in for Mono.Linker.Steps.ResolveFromXmlStep: roots what a link.xml descriptor lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class ResolveFromXmlStep : BaseStep
    {
        readonly XPathDocument _document;
        readonly string _location;

        public ResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
        {
            _document = document;
            _location = xmlDocumentLocation;
        }

        protected string Location => _location;

        protected override void Process()
        {
            var nav = _document.CreateNavigator();
            if (!nav.MoveToChild("linker", ""))
                return;
            Tracer.Push(_location);
            try
            {
                foreach (XPathNavigator assemblyNav in nav.SelectChildren("assembly", ""))
                {
                    if (!IsActive(assemblyNav))
                        continue;
                    var assembly = GetAssembly(GetAttribute(assemblyNav, "fullname"));
                    if (assembly != null)
                        ProcessAssembly(assembly, assemblyNav);
                }
            }
            catch (Exception e)
            {
                throw new InvalidOperationException($"Failed to process the link xml {_location}: {e.Message}", e);
            }
            finally
            {
                Tracer.Pop();
            }
        }

        // Null skips the assembly element.
        protected virtual AssemblyDefinition GetAssembly(string fullname)
        {
            return Context.Resolve(AssemblyNameReference.Parse(fullname));
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly, XPathNavigator nav)
        {
            var types = assembly.Modules.SelectMany(m => m.GetTypes()).ToList();
            if (GetAttribute(nav, "preserve") == "all" || !HasElements(nav) && GetAttribute(nav, "preserve") != "nothing")
            {
                foreach (var type in types)
                    Roots.Type(Annotations, type, TypePreserve.All);
                return;
            }

            foreach (XPathNavigator typeNav in nav.SelectChildren("type", ""))
            {
                if (!IsActive(typeNav))
                    continue;
                var name = GetAttribute(typeNav, "fullname").Replace('+', '/');
                if (name.Contains("*"))
                {
                    var regex = new Regex("^" + Regex.Escape(name).Replace("\\*", ".*") + "$");
                    foreach (var type in types.Where(t => regex.IsMatch(t.FullName)))
                        ProcessType(type, typeNav);
                    continue;
                }
                var found = assembly.MainModule.GetType(name);
                if (found == null)
                    Context.LogMessage($"Could not find the type {name} in {assembly.Name.Name} ({_location})");
                else
                    ProcessType(found, typeNav);
            }

            foreach (XPathNavigator nsNav in nav.SelectChildren("namespace", ""))
            {
                var ns = GetAttribute(nsNav, "fullname");
                if (!IsActive(nsNav))
                    continue;
                foreach (var type in types.Where(t => TopLevel(t).Namespace == ns))
                    Roots.Type(Annotations, type, TypePreserve.All);
            }
        }

        protected virtual void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            if (!Enum.TryParse(GetAttribute(nav, "preserve"), true, out TypePreserve preserve))
                preserve = HasElements(nav) ? TypePreserve.Nothing : TypePreserve.All;

            // required="false" keeps the type only if something else marks it; the mark step applies the preserve then.
            if (GetAttribute(nav, "required") == "false")
            {
                if (preserve != TypePreserve.Nothing)
                    Annotations.SetPreserve(type, preserve);
                return;
            }
            Roots.Type(Annotations, type, preserve);

            foreach (var method in Select(nav, "method", type.Methods, m => $"{m.ReturnType.FullName} {m.Name}({string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))})"))
                ProcessMethod(method.Item1, method.Item2);
            foreach (var field in Select(nav, "field", type.Fields, f => f.FieldType.FullName + " " + f.Name))
                ProcessField(field.Item1, field.Item2);
            foreach (var property in Select(nav, "property", type.Properties, p => p.PropertyType.FullName + " " + p.Name))
                ProcessProperty(property.Item1, property.Item2);
            foreach (var @event in Select(nav, "event", type.Events, e => e.EventType.FullName + " " + e.Name))
                ProcessEvent(@event.Item1, @event.Item2);
        }

        protected virtual void ProcessMethod(MethodDefinition method, XPathNavigator nav)
        {
            Roots.Method(Annotations, method);
        }

        protected virtual void ProcessField(FieldDefinition field, XPathNavigator nav)
        {
            Annotations.Mark(field);
        }

        protected virtual void ProcessProperty(PropertyDefinition property, XPathNavigator nav)
        {
            Annotations.Mark(property);
            var accessors = GetAttribute(nav, "accessors") ?? "all";
            if (property.GetMethod != null && accessors != "set")
                Roots.Method(Annotations, property.GetMethod);
            if (property.SetMethod != null && accessors != "get")
                Roots.Method(Annotations, property.SetMethod);
        }

        protected virtual void ProcessEvent(EventDefinition @event, XPathNavigator nav)
        {
            Annotations.Mark(@event);
            foreach (var method in new[] { @event.AddMethod, @event.RemoveMethod, @event.InvokeMethod }.Where(m => m != null))
                Roots.Method(Annotations, method);
        }

        // The members an element kind lists by name= or signature=, each with its element.
        IEnumerable<(T, XPathNavigator)> Select<T>(XPathNavigator nav, string element, IEnumerable<T> members, Func<T, string> signature) where T : IMemberDefinition
        {
            foreach (XPathNavigator memberNav in nav.SelectChildren(element, ""))
            {
                if (!IsActive(memberNav))
                    continue;
                var name = GetAttribute(memberNav, "name");
                var sig = GetAttribute(memberNav, "signature")?.Replace(", ", ",");
                var matches = members.Where(m => name != null ? m.Name == name : signature(m) == sig).ToList();
                if (matches.Count == 0)
                    Context.LogMessage($"Could not find the {element} {name ?? sig} in {nav.GetAttribute("fullname", "")} ({_location})");
                foreach (var member in matches)
                    yield return (member, memberNav.Clone());
            }
        }

        // An element guarded by feature="x" is skipped when the feature is excluded (--disable-preserve-feature).
        protected bool IsActive(XPathNavigator nav)
        {
            var feature = GetAttribute(nav, "feature");
            return feature == null || Context.ExcludedFeatures == null || !Context.ExcludedFeatures.Contains(feature);
        }

        protected static string GetAttribute(XPathNavigator nav, string name)
        {
            var value = nav.GetAttribute(name, "");
            return value.Length == 0 ? null : value;
        }

        static bool HasElements(XPathNavigator nav)
        {
            return nav.SelectChildren(XPathNodeType.Element).Count > 0;
        }

        static TypeDefinition TopLevel(TypeDefinition type)
        {
            return type.DeclaringType == null ? type : TopLevel(type.DeclaringType);
        }
    }
}
