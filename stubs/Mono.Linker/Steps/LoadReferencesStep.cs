// Stands in for Mono.Linker.Steps.LoadReferencesStep: loads every assembly the loaded ones reference, transitively.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class LoadReferencesStep : BaseStep
    {
        readonly HashSet<AssemblyDefinition> _done = new HashSet<AssemblyDefinition>();

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
                Load(assembly);
        }

        void Load(AssemblyDefinition assembly)
        {
            if (!_done.Add(assembly))
                return;
            foreach (var reference in Context.ResolveReferences(assembly))
            {
                if (reference != null)
                    Load(reference);
            }
        }
    }
}
