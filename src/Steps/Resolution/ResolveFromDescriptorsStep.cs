using AlreTro.Steps.Rooting;

namespace AlreTro.Steps.Resolution
{
    // Adds a link.xml step for each descriptor file (in the descriptor directories) named after a loaded assembly.
    public class ResolveFromDescriptorsStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory())
                Context.Pipeline.AddDescriptorResolutionStep(new UnityResolveFromXmlStep(file));
        }
    }
}
