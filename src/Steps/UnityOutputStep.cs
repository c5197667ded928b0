using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public class UnityOutputStep : OutputStep
    {
        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        // For a predictable set of output files an assembly that would be deleted is copied as it came in.
        protected override void DeleteAssembly(AssemblyDefinition assembly)
        {
            if (!Context.DoNotDeleteAssemblies && !Context.EnablePredictableOutput)
            {
                base.DeleteAssembly(assembly);
                return;
            }
            Context.PredictableOutputAssemblies.Add(assembly);
            CopyAssembly(assembly);
        }
    }
}
