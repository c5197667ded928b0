/*
 * Collects one report entry per reflection call site found during analysis, grouped by the
 * assembly of the calling method, whether or not the target member was resolved. Both record
 * methods do nothing unless reporting is enabled. Unresolved usages are also logged at normal
 * importance. Entries go into a per-assembly list created on first use and are exposed through
 * Usages.
 */
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using AlreTro.Modification.Stack;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;

namespace AlreTro.Reflection
{
    public class ReflectionTracker
    {
        private readonly UnityLinkContext _context;
        private readonly Dictionary<AssemblyDefinition, List<ReflectionUsage>> _reflectionUsages = new Dictionary<AssemblyDefinition, List<ReflectionUsage>>();

        public ReflectionTracker(UnityLinkContext context)
        {
            _context = context;
        }

        public void RecordDetectedUsage(MethodDefinition caller, IMetadataTokenProvider detectedMember, Instruction callInstruction, DetailedStackItem stackEvaluation)
        {
            if (!LinkerOptions.EnableReport)
                return;

            // The call instruction and every instruction of the stack evaluation are converted to
            // stats form; a null evaluation gives a null instruction array.
            GetOrCreateAssemblyList(caller.Module.Assembly).Add(new ReflectionUsage(caller,
                detectedMember, callInstruction.ToStats(),
                stackEvaluation?.AllInstructions.Select(ins => ins.ToStats()).ToArray()));
        }

        public void RecordUndetectableUsage(MethodDefinition caller, Instruction callInstruction, DetailedStackItem stackEvaluation)
        {
            if (!LinkerOptions.EnableReport)
                return;

            // Stored with a null member, which makes WasHandled false for this entry.
            GetOrCreateAssemblyList(caller.Module.Assembly).Add(new ReflectionUsage(caller, null, callInstruction.ToStats(),
                stackEvaluation?.AllInstructions.Select(ins => ins.ToStats()).ToArray()));
            _context.Logger.LogMessage(MessageImportance.Normal, $"Unhandled reflection usage in `{caller}` : {callInstruction}");
        }

        public ReadOnlyDictionary<AssemblyDefinition, List<ReflectionUsage>> Usages => _reflectionUsages.AsReadOnly();

        private List<ReflectionUsage> GetOrCreateAssemblyList(AssemblyDefinition assembly)
        {
            // The first record for an assembly creates and stores its list; later records append
            // to that same list.
            if (!_reflectionUsages.TryGetValue(assembly, out var list))
                _reflectionUsages[assembly] = list = new List<ReflectionUsage>();
            return list;
        }
    }
}
