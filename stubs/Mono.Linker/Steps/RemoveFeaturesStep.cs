// Stands in for Mono.Linker.Steps.RemoveFeaturesStep: takes COM interop and EventSource (ETW) support out of linked assemblies.
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class RemoveFeaturesStep : BaseStep
    {
        public bool FeatureCOM { get; set; }

        public bool FeatureETW { get; set; }

        protected override void Process()
        {
            foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
            {
                foreach (var type in assembly.Modules.SelectMany(m => m.GetTypes()))
                {
                    if (FeatureCOM)
                        RemoveCom(type);
                    if (FeatureETW && IsEventSource(type))
                        RemoveEventSource(type);
                }
            }
        }

        // The COM attributes and the import flag go, so COM types are linked like any other.
        static void RemoveCom(TypeDefinition type)
        {
            type.IsImport = false;
            foreach (var provider in new ICustomAttributeProvider[] { type }.Concat(type.Methods).Concat(type.Fields).Concat(type.Properties))
            {
                if (!provider.HasCustomAttributes)
                    continue;
                foreach (var attribute in provider.CustomAttributes.Where(a => IsCom(a.AttributeType)).ToList())
                    provider.CustomAttributes.Remove(attribute);
            }
        }

        static bool IsCom(TypeReference type)
        {
            return type.Namespace == "System.Runtime.InteropServices" && (type.Name.StartsWith("Com") || type.Name == "GuidAttribute" || type.Name == "InterfaceTypeAttribute"
                || type.Name == "ClassInterfaceAttribute" || type.Name == "CoClassAttribute" || type.Name == "DispIdAttribute");
        }

        static bool IsEventSource(TypeDefinition type)
        {
            for (var t = type; t != null; t = t.BaseType.TryResolve())
            {
                if (t.FullName == "System.Diagnostics.Tracing.EventSource")
                    return true;
            }
            return false;
        }

        // Event sources keep their shape but do nothing: each method returns the default value (IsEnabled false).
        static void RemoveEventSource(TypeDefinition type)
        {
            var isBase = type.FullName == "System.Diagnostics.Tracing.EventSource";
            foreach (var method in type.Methods.Where(m => m.HasBody && !m.IsConstructor && (!isBase || m.Name == "IsEnabled")))
            {
                var body = new MethodBody(method);
                var il = body.GetILProcessor();
                if (method.ReturnType.MetadataType != MetadataType.Void)
                {
                    body.InitLocals = true;
                    body.Variables.Add(new VariableDefinition(method.ReturnType));
                    il.Emit(OpCodes.Ldloc_0);
                }
                il.Emit(OpCodes.Ret);
                method.Body = body;
                method.DebugInformation.SequencePoints.Clear();
                method.DebugInformation.Scope = null;
            }
        }
    }
}
