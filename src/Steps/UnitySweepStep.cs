using Mono.Cecil;
using Mono.Linker.Steps;
using AlreTro.Diagnostic;

namespace AlreTro.Steps
{
    public class UnitySweepStep : SweepStep
    {
        SweepReport _report;

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        protected override void Process()
        {
            // No-sweep mode keeps everything that was loaded.
            if (Context.NoSweepMode)
                return;
            if (LinkerOptions.EnableReport)
                _report = new SweepReport();
            base.Process();
            if (_report == null)
                return;
            Context.SweepReports.Add(_report);
            _report.WriteToDefaultLocation(Context);
        }

        // For a predictable set of output files an unused assembly stays, swept empty.
        protected override void RemoveAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.IsMarked(assembly.MainModule)) return; // kept on purpose ([AlwaysLinkAssembly], unresolved types), linked
            if (Context.DoNotDeleteAssemblies || Context.EnablePredictableOutput)
                Context.PredictableOutputAssemblies.Add(assembly);
            else
                base.RemoveAssembly(assembly);
        }

        protected override bool ShouldRemoveInterface(TypeDefinition type, InterfaceImplementation iface)
        {
            if (!base.ShouldRemoveInterface(type, iface))
                return false;
            TypeDefinition definition;
            try
            {
                definition = iface.InterfaceType.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return true;
            }
            return definition == null || !Context.Annotations.IsOverridableWindowsRuntimeInterface(definition);
        }

        protected override void ElementRemoved(IMetadataTokenProvider element)
        {
            _report?.ElementRemoved(element);
        }

        protected override void InterfaceRemoved(TypeDefinition type, InterfaceImplementation iface)
        {
            _report?.InterfaceRemoved(type, iface);
        }

        protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
            _report?.ReferenceRemoved(assembly, reference);
        }

        protected override void CustomAttributeUsageRemoved(ICustomAttributeProvider provider, CustomAttribute attribute)
        {
            _report?.CustomAttributeUsageRemoved(provider, attribute);
        }
    }
}
