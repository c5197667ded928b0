using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Steps.Resolution
{
    // Ends the resolution phase (resolution steps go before it, or before LoadReferencesStep while it runs).
    // It loads the Windows Runtime metadata (.winmd) that the inputs reference, by their WinRT names: loading by plain
    // name later would look for .dll/.exe files. Without WinRT references it does nothing.
    public class WindowsRuntimeSupportStep : BaseUnityStep
    {
        protected override void Process()
        {
            var pending = new Queue<AssemblyDefinition>(Context.GetAssemblies());
            while (pending.Count > 0)
            {
                foreach (var reference in pending.Dequeue().MainModule.AssemblyReferences)
                {
                    if (!reference.IsWindowsRuntime || Context.HasAssembly(reference.Name))
                        continue;
                    var winmd = Context.Resolve(reference);
                    if (winmd != null)
                        pending.Enqueue(winmd);
                }
            }
        }
    }
}
