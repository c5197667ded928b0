using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Mono.Cecil;
using NiceIO;

namespace AlreTro.Diagnostic
{
    // Writes link.xml files that, given back to the linker, preserve what they list.
    public static class PreserveGenerator
    {
        public static void WritePreservations(NPath path, AssemblyDefinition[] assemblies, bool typesOnly = false)
        {
            Write(path, assemblies.Select(a => Assembly(a.Name.Name, a.Modules.SelectMany(m => m.GetTypes())
                .Select(t => Type(t.FullName, typesOnly, t.Methods.Select(SweepStats.Signature), t.Fields.Select(SweepStats.Signature))))));
        }

        public static void WritePreservations(NPath path, AssemblyDefinition assembly, bool typesOnly = false)
        {
            WritePreservations(path, new[] { assembly }, typesOnly);
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly[] assemblies, bool typesOnly)
        {
            // A removed type is preserved whole; a kept type gets the members that were removed from it.
            Write(path, assemblies.Select(a => Assembly(a.Name, a.ModifiedTypes.OrderBy(t => t)
                .Where(t => t.Removed || t.ModifiedMethods.Concat(t.ModifiedFields).Any(m => m.Removed))
                .Select(t => Type(t.FullName, typesOnly || t.Removed, Removed(t.ModifiedMethods), Removed(t.ModifiedFields))))));
        }

        public static void WritePreservations(NPath path, SweepStats.ModifiedAssembly assembly, bool typesOnly)
        {
            WritePreservations(path, new[] { assembly }, typesOnly);
        }

        static IEnumerable<string> Removed(IEnumerable<SweepStats.ModifiedMember> members)
        {
            return members.Where(m => m.Removed).Select(m => m.ShortName).OrderBy(s => s, System.StringComparer.Ordinal);
        }

        static XElement Assembly(string name, IEnumerable<XElement> types)
        {
            var list = types.ToList();
            // An <assembly> without children would preserve the whole assembly.
            return list.Count == 0 ? null : new XElement("assembly", new XAttribute("fullname", name), list);
        }

        static XElement Type(string fullName, bool all, IEnumerable<string> methods, IEnumerable<string> fields)
        {
            var type = new XElement("type", new XAttribute("fullname", fullName), new XAttribute("preserve", all ? "all" : "nothing"));
            if (!all)
                type.Add(methods.Select(s => new XElement("method", new XAttribute("signature", s))), fields.Select(s => new XElement("field", new XAttribute("signature", s))));
            return type;
        }

        static void Write(NPath path, IEnumerable<XElement> assemblies)
        {
            new XDocument(new XElement("linker", assemblies.Where(a => a != null))).Save(path.ToString());
        }
    }
}
