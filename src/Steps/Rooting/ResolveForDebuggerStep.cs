using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Rooting
{
    // Keeps the corlib types a managed debugger calls into or reads: Debugger and the debugger attributes.
    public class ResolveForDebuggerStep : BaseUnityStep
    {
        static readonly string[] TypeNames =
        {
            "Debugger", "DebuggerDisplayAttribute", "DebuggerBrowsableAttribute", "DebuggerTypeProxyAttribute",
            "DebuggerHiddenAttribute", "DebuggerStepThroughAttribute", "DebuggerNonUserCodeAttribute"
        };

        protected override void Process()
        {
            var corlib = Context.Resolve(new AssemblyNameReference("mscorlib", null));
            if (corlib == null)
                return;

            foreach (var name in TypeNames)
            {
                var type = corlib.MainModule.GetType("System.Diagnostics", name);
                if (type == null)
                    continue;
                RootMarking.MarkType(Context, type);
                Annotations.SetPreserve(type, TypePreserve.All);
            }
        }
    }
}
