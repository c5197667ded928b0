// Stands in for Mono.Linker.Steps.BlacklistStep: runs the link xml descriptors that assemblies embed as resources.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public abstract class BlacklistStep : BaseStep
    {
        // Any embedded *.xml resource whose root element is <linker> is a descriptor.
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies())
            {
                // The descriptors of an assembly that is not linked are of no use.
                if (Annotations.GetAction(assembly) == AssemblyAction.Skip)
                    continue;
                foreach (var resource in assembly.MainModule.Resources.OfType<EmbeddedResource>().Where(r => r.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    XPathDocument document;
                    using (var stream = resource.GetResourceStream())
                        document = new XPathDocument(stream);
                    if (!document.CreateNavigator().MoveToChild("linker", ""))
                        continue;
                    if (Context.StripResources)
                        Annotations.AddResourceToRemove(assembly, resource.Name);
                    Context.Pipeline.AddStepAfter(this, GetExternalResolveStep(document, $"resource {resource.Name} in {assembly.Name.Name}"));
                }
            }
        }

        protected abstract IStep GetExternalResolveStep(XPathDocument document, string location);
    }
}
