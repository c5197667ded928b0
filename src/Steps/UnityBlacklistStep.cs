using System.Xml.XPath;
using AlreTro.Steps.Rooting;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    // Embedded link xml descriptors are read with the Unity extras.
    public class UnityBlacklistStep : BlacklistStep
    {
        protected override IStep GetExternalResolveStep(XPathDocument document, string location)
        {
            return new UnityResolveFromXmlStep(document, location);
        }
    }
}
