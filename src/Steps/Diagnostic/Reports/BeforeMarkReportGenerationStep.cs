/*
 * When reporting is enabled, this step writes text reports of the annotation state as it stands
 * when the step runs. Assembly actions, method actions and type preserves are each written as
 * "value => key" lines in key-sorted order. It also writes a sorted list of marked items and a set
 * of preservation XML files. The preservation files are written once for all assemblies and once
 * per assembly, each in a members form and a types-only form.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using AlreTro.Diagnostic;
using Unity.Options;
using Mono.Linker;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class BeforeMarkReportGenerationStep : BaseUnityStep
    {
        public const string LinkXmlTroubleshootingName = "Original";

        protected override void Process()
        {
            // The step does nothing unless reporting is on. The directory is created first because
            // every writer below opens its file inside it.
            if (!LinkerOptions.EnableReport)
                return;
            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
            WriteAssemblyActionsReport();
            WriteMethodActionReport();
            WriteTypePreserveReport();
            WriteRootsReport();
            WritePreservationFiles();
        }

        void WritePreservationFiles()
        {
            var troubleshootingDirectory = Context.DiagnosticsOutputDirectory.Combine("LinkXmlsForTroubleshooting").EnsureDirectoryExists();

            // Assemblies are sorted by simple name, so the generator receives them, and the
            // per-assembly loop writes them, in name order.
            var sortedAssemblies = Context.GetAssemblies().OrderBy(asm => asm.Name.Name).ToArray();

            var perAssemblyDirectoryName = "PerAssembly";

            PreserveGenerator.WritePreservations(troubleshootingDirectory.Combine("OriginalMembers.xml"), sortedAssemblies);
            // The same call with true is the one written to the TypesOnly file.
            PreserveGenerator.WritePreservations(troubleshootingDirectory.Combine("OriginalTypesOnly.xml"), sortedAssemblies, true);

            // Per-assembly files go under PerAssembly/Original: an assembly named Foo gets
            // Foo-Members.xml and Foo-TypesOnly.xml there.
            var perAssemblyDirectory = troubleshootingDirectory.Combine(perAssemblyDirectoryName, LinkXmlTroubleshootingName).EnsureDirectoryExists();
            foreach (var assembly in sortedAssemblies)
            {
                PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine(assembly.Name.Name + "-Members.xml"), assembly);
                PreserveGenerator.WritePreservations(perAssemblyDirectory.Combine(assembly.Name.Name + "-TypesOnly.xml"), assembly, true);
            }
        }

        void WriteAssemblyActionsReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("AssemblyActions-BeforeMark.log")))
            {
                foreach (var kvp in Context.Annotations.AssemblyActions.ItemsSortedByKey())
                    writer.WriteLine(string.Format("{0} => {1}", kvp.Value, kvp.Key.Name.Name));
            }
        }

        void WriteMethodActionReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("MethodActions-BeforeMark.log")))
            {
                foreach (var kvp in Context.Annotations.MethodActions.ItemsSortedByKey())
                    writer.WriteLine(string.Format("{0} => {1}", kvp.Value, kvp.Key.FullName));
            }
        }

        void WriteTypePreserveReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("TypePreserve-BeforeMark.log")))
            {
                foreach (var kvp in Context.Annotations.TypePreserves.ItemsSortedByKey())
                    writer.WriteLine(string.Format("{0} => {1}", kvp.Value, kvp.Key.FullName));
            }
        }

        void WriteRootsReport()
        {
            using (var writer = new StreamWriter(Context.DiagnosticsOutputDirectory.Combine("Roots.log")))
            {
                foreach (var item in GetSortedListOfMarkedItems())
                    writer.WriteLine(item);
            }
        }

        /// <summary>
        /// Formats every marked item that passes IsAssemblyLinked, then sorts the strings with the
        /// default comparer, so Roots.log does not follow the order in which items were marked.
        /// </summary>
        IEnumerable<string> GetSortedListOfMarkedItems()
        {
            var list = new List<string>();

            foreach (var item in Context.Annotations.Marked)
            {
                // skip reporting items belonging to assemblies that are not linked
                if (!IsAssemblyLinked(item))
                    continue;

                list.Add(GetFormattedName(item));
            }

            list.Sort();
            return list;
        }

        /// <summary>
        /// Finds the owning assembly, reaching members through the module of their declaring type.
        /// It returns true when no assembly is found, when the assembly has no action, or when its
        /// action is Link. Only items in assemblies with some other action are left out.
        /// </summary>
        bool IsAssemblyLinked(IMetadataTokenProvider provider)
        {
            AssemblyDefinition assembly;
            switch (provider)
            {
                case AssemblyDefinition asm:
                    assembly = asm;
                    break;
                case ModuleDefinition module:
                    assembly = module.Assembly;
                    break;
                // TypeReference also matches TypeDefinition, and each member case likewise matches
                // its Definition subtype.
                case TypeReference type:
                    assembly = type.Module.Assembly;
                    break;
                case MethodReference method:
                    assembly = method.DeclaringType.Module.Assembly;
                    break;
                case FieldReference field:
                    assembly = field.DeclaringType.Module.Assembly;
                    break;
                case PropertyReference property:
                    assembly = property.DeclaringType.Module.Assembly;
                    break;
                case EventReference evt:
                    assembly = evt.DeclaringType.Module.Assembly;
                    break;
                default:
                    assembly = null;
                    break;
            }

            return assembly == null || !Context.Annotations.HasAction(assembly) || Context.Annotations.GetAction(assembly) == AssemblyAction.Link;
        }

        /// <summary>
        /// Members and types are prefixed with the owning assembly's simple name, giving "Foo: "
        /// followed by the full name.
        /// </summary>
        string GetFormattedName(IMetadataTokenProvider provider)
        {
            switch (provider)
            {
                case AssemblyDefinition asm:
                    return asm.Name.Name ?? "";
                case ModuleDefinition module:
                    return module.Assembly.Name.Name + ": " + module.FileName;
                case TypeReference type:
                    return type.Module.Assembly.Name.Name + ": " + type.FullName;
                case MethodReference method:
                    return method.DeclaringType.Module.Assembly.Name.Name + ": " + method.FullName;
                case FieldReference field:
                    return field.DeclaringType.Module.Assembly.Name.Name + ": " + field.FullName;
                case PropertyReference property:
                    return property.DeclaringType.Module.Assembly.Name.Name + ": " + property.FullName;
                case EventReference evt:
                    return evt.DeclaringType.Module.Assembly.Name.Name + ": " + evt.FullName;
                // ExportedType does not derive from TypeReference, so it needs its own case, and
                // it gets no assembly prefix.
                case ExportedType type:
                    return type.FullName ?? "";
                default:
                    // Any other provider falls back to its ToString text.
                    return string.Format("{0}", provider);
            }
        }
    }
}
