// Stands in for Mono.Linker.Steps.CleanStep: after the sweep, drops what points at swept methods.
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class CleanStep : BaseStep
    {
        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
            {
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
                    CleanType(type);
            }
        }

        void CleanType(TypeDefinition type)
        {
            // A swept accessor is detached from its type.
            for (var i = type.Properties.Count - 1; i >= 0; i--)
            {
                var property = type.Properties[i];
                if (property.GetMethod?.DeclaringType != type)
                    property.GetMethod = null;
                if (property.SetMethod?.DeclaringType != type)
                    property.SetMethod = null;
                if (property.GetMethod == null && property.SetMethod == null)
                    type.Properties.RemoveAt(i);
            }
            for (var i = type.Events.Count - 1; i >= 0; i--)
            {
                var @event = type.Events[i];
                if (@event.AddMethod?.DeclaringType != type)
                    @event.AddMethod = null;
                if (@event.RemoveMethod?.DeclaringType != type)
                    @event.RemoveMethod = null;
                if (@event.InvokeMethod?.DeclaringType != type)
                    @event.InvokeMethod = null;
                if (@event.AddMethod == null && @event.RemoveMethod == null)
                    type.Events.RemoveAt(i);
            }

            // Explicit implementations of swept interface methods.
            foreach (var method in type.Methods.Where(m => m.HasOverrides))
            {
                for (var i = method.Overrides.Count - 1; i >= 0; i--)
                {
                    var target = method.Overrides[i].TryResolve();
                    if (target != null && !IsAttached(target))
                        method.Overrides.RemoveAt(i);
                }
            }
        }

        // A swept method, or one of a swept type, no longer hangs from its module.
        static bool IsAttached(MethodDefinition method)
        {
            var type = method.DeclaringType;
            while (type?.DeclaringType != null)
                type = type.DeclaringType;
            return type?.Module != null && type.Module.Types.Contains(type);
        }
    }
}
