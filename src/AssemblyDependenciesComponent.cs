using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    // The assembly edges that the resolution phase follows.
    public class AssemblyDependenciesComponent
    {
        public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
                foreach (var reference in module.AssemblyReferences)
                    yield return reference;
        }
    }
}
