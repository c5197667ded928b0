/*
 * Collects per-method pass results and applied body edits while the report option is on, and
 * answers queries about them afterwards. Edits are grouped by assembly and then by method, so
 * WasModified, EditsInAssembly and the net-removal total all read the same nested map. Recording
 * calls do nothing when reporting is off, while every query except HasInformation throws
 * NotSupportedException, so callers must check the option first. Applied edits are logged at low
 * importance. Aborted ones are logged at normal importance and are not otherwise stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;
using Unity.Options;

namespace AlreTro.Modification.Stats
{
    /// <summary>
    /// This is a bit messy. The general flow is this.
    /// Track as ModificationPasses are created as onApply or onAbort
    /// When the method is completed, track when the Method is completed / flushes changes to cecil.
    /// Record all the applies/aborts combined - these are done as a AppliedBodyEdit.
    /// The applies are AppliedActions
    /// </summary>
    public class ModificationTracker
    {
        private readonly UnityLinkContext _context;
        /// <summary>
        /// Maps each assembly to its methods and each method to its edits in recording order; inner
        /// maps and lists are created on first use.
        /// </summary>
        private readonly Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>> _methodsEdited = new Dictionary<AssemblyDefinition, Dictionary<MethodDefinition, List<AppliedBodyEdit>>>();
        /// <summary>
        /// Pass results per method, appended in the order they are recorded.
        /// </summary>
        private readonly Dictionary<MethodDefinition, List<PassResult>> _processingResults = new Dictionary<MethodDefinition, List<PassResult>>();

        public ModificationTracker(UnityLinkContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Readable even with reporting off; both maps then stay empty, so it returns false.
        /// </summary>
        public bool HasInformation => _processingResults.Count > 0 || _methodsEdited.Count > 0;

        internal void RecordMethodProcessed(MethodDefinition method, PassResult result)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }

            if (!_processingResults.TryGetValue(method, out var resultList))
            {
                _processingResults[method] = resultList = new List<PassResult>();
            }

            resultList.Add(result);
        }

        internal void Record(AppliedBodyEdit appliedEdit)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }

            if (!_methodsEdited.TryGetValue(appliedEdit.Method.Module.Assembly, out var assemblyMap))
            {
                _methodsEdited[appliedEdit.Method.Module.Assembly] = assemblyMap = new Dictionary<MethodDefinition, List<AppliedBodyEdit>>();
            }

            if (!assemblyMap.TryGetValue(appliedEdit.Method, out var editList))
            {
                assemblyMap[appliedEdit.Method] = editList = new List<AppliedBodyEdit>();
            }

            editList.Add(appliedEdit);
            _context.Logger.LogMessage(MessageImportance.Low, appliedEdit.FormatForLogging());
        }

        internal void RecordAborted(AbortedAction abortedAction)
        {
            if (!LinkerOptions.EnableReport)
            {
                return;
            }

            _context.Logger.LogMessage(MessageImportance.Normal, abortedAction.FormatForLogging());
        }

        internal bool WasModified(MethodDefinition method)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new NotSupportedException("This method is only supported when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport)) + " is used");
            }

            return _methodsEdited.Values.Any(v => v.ContainsKey(method));
        }

        internal Dictionary<MethodDefinition, List<AppliedBodyEdit>> EditsInAssembly(AssemblyDefinition assembly)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new NotSupportedException("This method is only supported when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport)) + " is used");
            }

            // Returns null, not an empty map, for an assembly with no recorded edits.
            if (_methodsEdited.TryGetValue(assembly, out var result))
            {
                return result;
            }

            return null;
        }

        internal Dictionary<MethodDefinition, List<PassResult>> GetProcessingResults()
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new NotSupportedException("This method is only supported when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport)) + " is used");
            }

            // Returns the live map, so changes made by the caller show up in the tracker.
            return _processingResults;
        }

        /// <summary>
        /// Sums Net over every edit of each method and negates it, so a method that lost 5
        /// instructions and gained 2 contributes 3. With linkedMethodsOnly, methods the linker did
        /// not mark are skipped. The first edit stands for its method, since every edit in one list
        /// was filed under the same method.
        /// </summary>
        public int CalculateNetInstructionsRemoved(bool linkedMethodsOnly = true)
        {
            if (!LinkerOptions.EnableReport)
            {
                throw new NotSupportedException("This method is only supported when " + OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkerOptions.EnableReport)) + " is used");
            }

            var result = 0;
            foreach (var editsByMethod in _methodsEdited.Values)
            {
                foreach (var edits in editsByMethod.Values)
                {
                    if (!linkedMethodsOnly || _context.Annotations.IsMarked(edits.First().Method))
                    {
                        result -= edits.Sum(item => item.Net);
                    }
                }
            }

            return result;
        }
    }
}
