/*
 * Collects what a sweep pass removed from assemblies and writes it out as a plain-text log. The
 * removal callbacks route each item through GetStats to a per-assembly
 * SweepStats.ModifiedAssembly, which is created on first use and keyed by simple assembly name.
 * Removed elements that are not types, methods or fields go to a side table keyed by their runtime
 * type. Write then reads that accumulated state: a summary summed over every assembly, then one
 * section per assembly in name order, then the side table. Recording must finish before Write,
 * because the log is a snapshot of both dictionaries at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;

namespace AlreTro.Diagnostic
{
    internal class SweepReport
    {
        public const string DefaultFileName = "SweepReport.log";

        /// <summary>
        /// Keyed by simple assembly name (Name.Name), so assemblies that share that name but differ
        /// in version or public key share one entry.
        /// </summary>
        private readonly Dictionary<string, SweepStats.ModifiedAssembly> _assemblySweepStats = new Dictionary<string, SweepStats.ModifiedAssembly>();
        /// <summary>
        /// Holds removals that ElementRemoved cannot classify, grouped by the element's runtime CLR
        /// type; each list keeps the elements' ToString text in arrival order until Write sorts it.
        /// </summary>
        private readonly Dictionary<Type, List<string>> _uncategorizedTable = new Dictionary<Type, List<String>>();

        /// <summary>
        /// The prefix's length is cut from the end of the indent, so the marker replaces
        /// indentation rather than adding to it. With the four-space type indent, a removed type
        /// prints as "  - T".
        /// </summary>
        public const string EntireTypeRemovedLoggingPrefix = "- ";
        /// <summary>
        /// Used with the eight-space member indent, so a fully removed field or method prints as
        /// six spaces followed by "- " and the member.
        /// </summary>
        public const string EntireMemberRemovedLoggingPrefix = "- ";

        /// <summary>
        /// A live view over the dictionary's values; entries appear as GetStats creates them, in no
        /// guaranteed order.
        /// </summary>
        public ICollection<SweepStats.ModifiedAssembly> Assemblies { get { return _assemblySweepStats.Values; } }

        public void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
            // Only the referenced assembly's simple name is kept, and it is filed under the
            // assembly that held the reference.
            GetStats(assembly).ReferencesRemoved.Add(reference.Name);
        }

        public void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
            GetStats(type).AddRemovedInterfaceImplementation(type, iface);
        }

        /// <summary>
        /// Dispatches on the element's concrete type, and each match returns early so an element is
        /// recorded once. Anything that is not a type, method or field falls through to the
        /// uncategorized table.
        /// </summary>
        public void ElementRemoved(IMetadataTokenProvider element)
        {
            var type = element as TypeDefinition;
            if (type != null)
            {
                GetStats(type).AddRemovedType(type);
                return;
            }

            var method = element as MethodDefinition;
            if (method != null)
            {
                GetStats(method).AddRemovedMethod(method);
                return;
            }

            var field = element as FieldDefinition;
            if (field != null)
            {
                GetStats(field).AddRemovedField(field);
                return;
            }

            List<string> list = null;
            // The first element of a given runtime type creates that type's list; later ones
            // append to it, so duplicates are kept and counted.
            if (!_uncategorizedTable.TryGetValue(element.GetType(), out list))
            {
                list = new List<string>();
                _uncategorizedTable[element.GetType()] = list;
            }

            list.Add(element.ToString());
        }

        /// <summary>
        /// There are no early returns here, but the five Cecil definition classes are unrelated, so
        /// at most one branch matches. Providers of any other kind, such as properties or
        /// parameters, are not recorded.
        /// </summary>
        public void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
            var assemblyDefinition = provider as AssemblyDefinition;
            if (assemblyDefinition != null)
            {
                GetStats(assemblyDefinition).AddRemovedAssemblyCustomAttributeUsage(attribute);
            }

            var moduleDefinition = provider as ModuleDefinition;
            if (moduleDefinition != null)
            {
                // Module-level attributes are filed under the module's owning assembly but counted
                // separately from assembly-level ones.
                GetStats(moduleDefinition.Assembly).AddRemovedModuleCustomAttributeUsage(attribute);
            }

            var typeDefinition = provider as TypeDefinition;
            if (typeDefinition != null)
            {
                GetStats(typeDefinition).AddRemovedCustomAttributeUsage(typeDefinition, attribute);
            }

            var methodDefinition = provider as MethodDefinition;
            if (methodDefinition != null)
            {
                // Method and field attributes are filed against the declaring type, so the log
                // lists them under that type.
                GetStats(methodDefinition.DeclaringType).AddRemovedCustomAttributeUsage(methodDefinition, attribute);
            }

            var fieldDefinition = provider as FieldDefinition;
            if (fieldDefinition != null)
            {
                GetStats(fieldDefinition.DeclaringType).AddRemovedCustomAttributeUsage(fieldDefinition, attribute);
            }
        }

        public void WriteToDefaultLocation(UnityLinkContext context)
        {
            // Creates the diagnostics directory if it is missing, so that Write can open the file
            // inside it.
            Write(context.DiagnosticsOutputDirectory.EnsureDirectoryExists().Combine(DefaultFileName));
        }

        /// <summary>
        /// Opening a StreamWriter on this path replaces any existing file. The summary sums each
        /// counter over every assembly entry, so it equals the totals of the per-assembly sections
        /// that follow.
        /// </summary>
        public void Write(NPath outputPath)
        {
            using (var writer = new System.IO.StreamWriter(outputPath.ToString()))
            {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Summary:");
                writer.WriteLine($"  Total Type Removals = {_assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()}");
                writer.WriteLine($"    Nested = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()}");
                writer.WriteLine($"    Interfaces = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()}");
                writer.WriteLine($"    Abstract Classes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()}");
                writer.WriteLine($"    Generic Types = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()}");
                writer.WriteLine($"    Generic Interfaces = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()}");
                writer.WriteLine($"    Generic Abstract Classes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()}");
                writer.WriteLine($"    Attributes = {_assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()}");
                writer.WriteLine($"  Total Field Removals = {_assemblySweepStats.Values.Select(s => s.TotalFieldsRemoved).Sum()}");
                writer.WriteLine($"  Total Method Removals = {_assemblySweepStats.Values.Select(s => s.TotalMethodsRemoved).Sum()}");
                writer.WriteLine($"  Total Interface Implementation Removals = {_assemblySweepStats.Values.Select(s => s.TotalInterfaceImplementationRemovalCounter).Sum()}");
                writer.WriteLine($"  Total Custom Attribute Usage Removals = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalCounter).Sum()}");
                writer.WriteLine($"    On Assembly = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnAssemblyRemoved).Sum()}");
                writer.WriteLine($"    On Module = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnModuleRemoved).Sum()}");
                writer.WriteLine($"    On Types = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsagesOnTypesRemoved).Sum()}");
                writer.WriteLine($"    On Fields = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromFieldsCounter).Sum()}");
                writer.WriteLine($"    On Methods = {_assemblySweepStats.Values.Select(s => s.TotalCustomAttributeUsageRemovalFromMethodsCounter).Sum()}");
                writer.WriteLine("---------------------------------------------------");

                // Sorting the names gives an order that does not depend on when each assembly was
                // first seen.
                foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys))
                {
                    WriteSectionForAssembly(writer, assemblyName);
                }

                // Uncategorized groups are written in dictionary order without sorting; only the
                // entries inside each group are sorted.
                foreach (var key in _uncategorizedTable.Keys)
                {
                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine($"{key} Removals:");
                    writer.WriteLine($"  Total: {_uncategorizedTable[key].Count}");
                    writer.WriteLine("---------------------------------------------------");
                    foreach (var element in ToSortedList(_uncategorizedTable[key]))
                    {
                        writer.WriteLine(element);
                    }
                }
            }
        }

        /// <summary>
        /// assemblyName must be a key that GetStats has already created; otherwise the indexer
        /// throws KeyNotFoundException. Assembly and module attribute blocks print only when
        /// non-empty, while the summary lines always print, including zeros.
        /// </summary>
        private void WriteSectionForAssembly(System.IO.StreamWriter writer, string assemblyName)
        {
            var stats = _assemblySweepStats[assemblyName];
            var modifiedTypes = stats.ModifiedTypes.ToList();
            // Sort uses the default comparer, so ModifiedType must be comparable; this sort also
            // sets the order of types in the log.
            modifiedTypes.Sort();

            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Assembly: " + assemblyName);
            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Summary:");
            writer.WriteLine($"  Total Type Removals = {stats.TypeRemovals.Count}");
            writer.WriteLine($"    Nested = {stats.TypeRemovalCounterNested}");
            writer.WriteLine($"    Interfaces = {stats.TypeRemovalCounterInterfaces}");
            writer.WriteLine($"    Abstract Classes = {stats.TypeRemovalCounterAbstractClass}");
            writer.WriteLine($"    Generic Types = {stats.TypeRemovalCounterWithGenerics}");
            writer.WriteLine($"    Generic Interfaces = {stats.TypeRemovalCounterInterfacesWithGenerics}");
            writer.WriteLine($"    Generic Abstract Classes = {stats.TypeRemovalCounterAbstractClassWithGenerics}");
            writer.WriteLine($"    Attributes = {stats.TypeRemovalCounterAttributes}");
            writer.WriteLine($"  Total Field Removals = {stats.TotalFieldsRemoved}");
            writer.WriteLine($"  Total Method Removals = {stats.TotalMethodsRemoved}");
            writer.WriteLine($"  Total Interface Implementation Removals = {stats.TotalInterfaceImplementationRemovalCounter}");
            writer.WriteLine($"  Total Custom Attribute Usage Removals = {stats.TotalCustomAttributeUsageRemovalCounter}");
            writer.WriteLine($"    On Assembly = {stats.TotalCustomAttributeUsagesOnAssemblyRemoved}");
            writer.WriteLine($"    On Module = {stats.TotalCustomAttributeUsagesOnModuleRemoved}");
            writer.WriteLine($"    On Types = {stats.TotalCustomAttributeUsagesOnTypesRemoved}");
            writer.WriteLine($"    On Fields = {stats.TotalCustomAttributeUsageRemovalFromFieldsCounter}");
            writer.WriteLine($"    On Methods = {stats.TotalCustomAttributeUsageRemovalFromMethodsCounter}");
            writer.WriteLine($"  References Removed = {stats.ReferencesRemoved.Count}");
            foreach (var reference in ToSortedList(stats.ReferencesRemoved))
            {
                writer.WriteLine("    " + reference);
            }

            writer.WriteLine("---------------------------------------------------");

            if (stats.AssemblyCustomAttributeUsages.Count > 0)
            {
                writer.WriteLine("Assembly:");
                foreach (var attribute in ToSortedList(stats.AssemblyCustomAttributeUsages))
                {
                    writer.WriteLine("  ATTRIBUTE: " + attribute);
                }
            }

            if (stats.ModuleCustomAttributeUsages.Count > 0)
            {
                writer.WriteLine("Module:");
                foreach (var attribute in ToSortedList(stats.ModuleCustomAttributeUsages))
                {
                    writer.WriteLine("  ATTRIBUTE: " + attribute);
                }
            }

            foreach (var type in modifiedTypes)
            {
                // A type listed in TypeRemovals gets the removal marker; any other modified type
                // is listed only because some of its parts were removed.
                writer.WriteLine(FormatTypeForLogging(stats, "    ", type));

                foreach (var iface in ToSortedList(type.RemovedInterfaceImplementations))
                {
                    writer.WriteLine("        INTERFACE: " + iface);
                }

                foreach (var attribute in ToSortedList(type.RemovedCustomAttributeUsages))
                {
                    writer.WriteLine("        ATTRIBUTE: " + attribute);
                }

                // Fields and methods are ordered by ShortName. Fully removed members get the
                // prefix, and the rest appear only for their removed attributes.
                foreach (var field in type.ModifiedFields.OrderBy(f => f.ShortName))
                {
                    writer.WriteLine(FormatMemberForLogging(field, "        ", field.Removed));
                    foreach (var attribute in ToSortedList(field.RemovedCustomAttributeUsages))
                    {
                        writer.WriteLine("          ATTRIBUTE: " + attribute);
                    }
                }

                foreach (var method in type.ModifiedMethods.OrderBy(m => m.ShortName))
                {
                    writer.WriteLine(FormatMemberForLogging(method, "        ", method.Removed));
                    foreach (var attribute in ToSortedList(method.RemovedCustomAttributeUsages))
                    {
                        writer.WriteLine("          ATTRIBUTE: " + attribute);
                    }
                }
            }
        }

        private SweepStats.ModifiedAssembly GetStats(AssemblyDefinition assemblyDefinition)
        {
            // Uses the same simple-name key as the member overload, so assembly-level and
            // member-level records land in one entry.
            return GetStats(assemblyDefinition.Name.Name);
        }

        private SweepStats.ModifiedAssembly GetStats(MemberReference member)
        {
            // Members are filed under the assembly of their module, so a type and its members
            // share an entry.
            return GetStats(member.Module.Assembly.Name.Name);
        }

        /// <summary>
        /// Creates an entry the first time a name is seen. Every recording path goes through here,
        /// so Write only reports assemblies that had something recorded.
        /// </summary>
        private SweepStats.ModifiedAssembly GetStats(string assemblyName)
        {
            SweepStats.ModifiedAssembly entry = null;
            if (!_assemblySweepStats.TryGetValue(assemblyName, out entry))
            {
                _assemblySweepStats[assemblyName] = entry = new SweepStats.ModifiedAssembly(assemblyName);
            }
            return entry;
        }

        private static string FormatTypeForLogging(SweepStats.ModifiedAssembly stats, string indent, SweepStats.ModifiedType type)
        {
            // Example: the indent "    " minus two characters gives "  ", and appending "- "
            // yields "  - " before the type name.
            if (stats.TypeRemovals.Contains(type))
            {
                return $"{indent.Substring(0, indent.Length - EntireTypeRemovedLoggingPrefix.Length)}{EntireTypeRemovedLoggingPrefix}{type}";
            }
            return $"{indent}{type}";
        }

        /// <summary>
        /// Works the same way as FormatTypeForLogging, but the caller passes in the removal flag.
        /// The indent must be at least as long as the prefix, or Substring throws.
        /// </summary>
        private static string FormatMemberForLogging(SweepStats.ModifiedMember member, string indent, bool removedEntirely)
        {
            if (removedEntirely)
            {
                return $"{indent.Substring(0, indent.Length - EntireMemberRemovedLoggingPrefix.Length)}{EntireMemberRemovedLoggingPrefix}{member}";
            }
            return $"{indent}{member}";
        }

        private static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            // Copies the collection before sorting so the source stays untouched; the default
            // comparer requires T to be comparable, which strings are.
            var list = collection.ToList();
            list.Sort();
            return list;
        }
    }
}
