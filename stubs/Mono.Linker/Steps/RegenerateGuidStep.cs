// Stands in for Mono.Linker.Steps.RegenerateGuidStep: gives each module that is written again a new MVID.
using System;

namespace Mono.Linker.Steps
{
    public class RegenerateGuidStep : BaseStep
    {
        protected override void Process()
        {
            // With deterministic output the writer derives the MVID from the content instead.
            if (Context.DeterministicOutput)
                return;
            foreach (var assembly in Context.GetAssemblies())
            {
                var action = Annotations.GetAction(assembly);
                if (action == AssemblyAction.Link || action == AssemblyAction.Save)
                {
                    foreach (var module in assembly.Modules)
                        module.Mvid = Guid.NewGuid();
                }
            }
        }
    }
}
