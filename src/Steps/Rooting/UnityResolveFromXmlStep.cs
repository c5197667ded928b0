using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Rooting
{
    // A link.xml with the Unity extras: assemblies outside the link are skipped, and stub="force|ifnotused|none"
    // on a type or method stubs its methods instead of keeping them.
    public class UnityResolveFromXmlStep : ResolveFromXmlStep
    {
        public UnityResolveFromXmlStep(string xmlPath)
            : this(new XPathDocument(xmlPath), xmlPath)
        {
        }

        public UnityResolveFromXmlStep(XPathDocument document, string xmlDocumentLocation)
            : base(document, xmlDocumentLocation)
        {
        }

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public new UnityAnnotationStore Annotations => Context.Annotations;

        // Before the references are loaded a link.xml may bring in its assemblies; afterwards only those of the link count.
        protected override AssemblyDefinition GetAssembly(string fullname)
        {
            if (Context.HasAssembly(AssemblyNameReference.Parse(fullname).Name) || Context.Pipeline.GetSteps().Any(s => s is LoadReferencesStep))
            {
                try
                {
                    var assembly = base.GetAssembly(fullname);
                    if (assembly != null)
                        return assembly;
                }
                catch (AssemblyResolutionException)
                {
                }
            }
            Context.LogMessage($"Skipping the assembly {fullname} of {Location}: it is not part of the link");
            return null;
        }

        protected override void ProcessType(TypeDefinition type, XPathNavigator nav)
        {
            var stub = GetStubAction(nav);
            if (stub == null)
            {
                base.ProcessType(type, nav);
                return;
            }
            foreach (var method in type.Methods.Where(m => m.HasBody))
                Annotations.SetStubbed(method, stub.Value);
        }

        protected override void ProcessMethod(MethodDefinition method, XPathNavigator nav)
        {
            var stub = GetStubAction(nav);
            if (stub == null)
                base.ProcessMethod(method, nav);
            else
                Annotations.SetStubbed(method, stub.Value);
        }

        static StubAction? GetStubAction(XPathNavigator nav)
        {
            var value = GetAttribute(nav, "stub");
            return value == null ? (StubAction?)null : (StubAction)Enum.Parse(typeof(StubAction), value, true);
        }
    }
}
