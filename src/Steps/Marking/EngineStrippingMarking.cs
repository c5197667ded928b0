using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.EngineStripping;
using AlreTro.Modification.Extensions;
using static AlreTro.EngineStripping.ModuleDependencyRules;
using static AlreTro.EngineStripping.ModuleMarkingRules;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Steps.Marking
{
    public class EngineStrippingMarking : BaseMarkStepExtension
    {
        readonly HashSet<PropertyDefinition> _markedProperties = new HashSet<PropertyDefinition>();
        readonly HashSet<EngineModule> _processedModules = new HashSet<EngineModule>();
        readonly HashSet<ICustomAttributeProvider> _noFurtherProcessingNeeded = new HashSet<ICustomAttributeProvider>();
        readonly HashSet<TypeDefinition> _typesProcessedForNative = new HashSet<TypeDefinition>();

        public EngineStrippingMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void Initialize()
        {
            foreach (var engineModule in Context.Annotations.EngineStripping.MarkedModules().ToArray())
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(engineModule))
                    continue;

                // When preserving a stripped module, we need to do some extra work:
                //  - Also mark all of the module dependencies
                //  - Also keep entities which are referencable by components
                MarkModule(engineModule);
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (Context.Annotations.EngineStripping.IsTypeInScene(type, out EngineModule[] moduleListFromSceneData))
            {
                ProcessTypeUsage(type, moduleListFromSceneData);
            }
        }

        public override void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
            if (AssemblyUtils.IsCore(body.Method.Module.Assembly))
                return;

            foreach (var instruction in body.Instructions)
            {
                var code = instruction.OpCode.Code;
                if (code == Code.Call || code == Code.Calli || code == Code.Callvirt)
                {
                    if (instruction.Operand is GenericInstanceMethod genericInstanceMethodReference)
                    {
                        foreach (var genericArgument in genericInstanceMethodReference.GenericArguments)
                        {
                            var typeDefinition = genericArgument.Resolve();
                            if (typeDefinition != null)
                                ProcessTypeUsage(typeDefinition);
                        }
                    }
                }
                else if (code == Code.Ldtoken)
                {
                    var resolved = (instruction.Operand as TypeReference)?.Resolve();
                    if (resolved != null)
                        ProcessTypeUsage(resolved);
                }
            }
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // If we do not require additional processing, we can stop here.
            if (NoAdditionalProcessingNeeded(method))
                return;

            if (RequiresMarkingOfModule(Context, method))
                MarkModuleOf(method);

            if (UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
            {
                // Mark TLS as used if someone uses UnityTls.IsSupported
                var module = Context.EngineStripping.ResolveByNativeName("TLS");
                if (module == null)
                    return;
                MarkModule(module);
            }

            if (IsUnityInputSupportedMethod(method))
            {
                // Mark Legacy Input module in the event of the methods being overwritten
                var legacyInputModule = Context.EngineStripping.ResolveByNativeName("InputLegacy");
                if (legacyInputModule == null)
                    return;

                MarkModule(legacyInputModule);
            }
        }

        bool IsUnityInputSupportedMethod(MethodDefinition method)
        {
            if (method.DeclaringType != null && MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, method.DeclaringType))
            {
                switch (method.Name)
                {
                    case "OnMouseDown":
                    case "OnMouseDrag":
                    case "OnMouseEnter":
                    case "OnMouseExit":
                    case "OnMouseOver":
                    case "OnMouseUp":
                    case "OnMouseUpAsButton":
                        return true;
                }
            }

            return false;
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            // If we do not require additional processing, we can stop here.
            if (NoAdditionalProcessingNeeded(field))
                return;

            if (RequiresMarkingOfModule(Context, field))
                MarkModuleOf(field);
        }

        public override void DoAdditionalProcessing()
        {
            foreach (var engineModule in Context.EngineStripping.GetModules())
            {
                // A module has been marked for processing by a component
                if (!_processedModules.Contains(engineModule) &&
                    Context.Annotations.EngineStripping.IsModuleMarked(engineModule) &&
                    !Context.Annotations.EngineStripping.IsForceExcludedModule(engineModule))
                {
                    MarkModule(engineModule, false);
                }
            }
        }

        bool NoAdditionalProcessingNeeded(ICustomAttributeProvider provider)
        {
            if (_noFurtherProcessingNeeded.Contains(provider))
                return true;

            return false;
        }

        void MarkModuleOf(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            var modulesToMark = new List<EngineModule>();
            if (moduleListFromSceneData == null || moduleListFromSceneData.Length == 0)
            {
                var module = Context.EngineStripping.Resolve(type.Module.Assembly);
                if (module == null)
                    return;

                modulesToMark.Add(module);
            }
            else
            {
                modulesToMark.AddRange(moduleListFromSceneData);
            }

            foreach (var module in modulesToMark)
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                    continue;
                Tracer.AddDirectDependency(type, module);
                ProcessForNativeDependency(type, module);
                MarkModule(module);
            }
        }

        void MarkModuleOf(IMemberDefinition member)
        {
            var module = Context.EngineStripping.Resolve(member.DeclaringType.Module.Assembly);
            if (Context.Annotations.EngineStripping.IsForceExcludedModule(module))
                return;
            Tracer.AddDirectDependency(member, module);
            ProcessForNativeDependency(member, module);
            MarkModule(module);
        }

        void MarkModule(EngineModule module, bool markEngineModule = true)
        {
            if (module == null)
                throw new ArgumentNullException(nameof(module));

            if (_processedModules.Contains(module))
                return;

            _processedModules.Add(module);

            if (markEngineModule)
            {
                Context.Annotations.EngineStripping.Mark(module);
            }

            using (Context.Tracer.PushScoped(module))
            {
                MarkModuleReferences(module, markEngineModule);
                MarkRequiredByNativeMembers(module);
            }
        }

        bool ProcessForNativeDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (!ShouldRegisterAsDependency(Context, type))
                return false;

            RegisterDependency(type, engineModule);

            return true;
        }

        bool ProcessForNativeDependency(IMemberDefinition member, EngineModule engineModule = null)
        {
            var type = member.DeclaringType;
            if (_typesProcessedForNative.Contains(type))
                return false;

            _typesProcessedForNative.Add(type);

            if (!ShouldRegisterAsDependency(Context, member))
                return false;

            RegisterDependency(type, engineModule);

            return true;
        }

        void RegisterDependency(TypeDefinition type, EngineModule engineModule = null)
        {
            if (!Annotations.EngineStripping.TryRegisterDependency(type))
                return;
            Annotations.EngineStripping.RegisterNativeBaseHierarchyFor(type);

            var resolvedBaseType = type.BaseType?.Resolve();
            if (resolvedBaseType != null)
                ProcessForNativeDependency(resolvedBaseType);

            foreach (var interfaceImplementation in type.Interfaces)
            {
                var resolvedInterface = interfaceImplementation.InterfaceType.Resolve();
                if (resolvedInterface == null)
                    continue;
                if (!ProcessForNativeDependency(resolvedInterface))
                    continue;

                MarkInterfaceImplementation(interfaceImplementation);
            }
        }

        void MarkModuleReferences(EngineModule module, bool markEngineModule)
        {
            foreach (var reference in module.ResolvedReferences(Context))
            {
                if (Context.Annotations.EngineStripping.IsForceExcludedModule(reference))
                    continue;
                MarkModule(reference, markEngineModule);
                Context.Annotations.EngineStripping.RegisterDependency(reference, module);
            }
        }

        void MarkRequiredByNativeMembers(EngineModule module)
        {
            using (Tracer.PushScoped($"RequiredByNative in {module}"))
            {
                foreach (var required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                    MarkRequiredByNativeMember(required);
            }
        }

        void ProcessTypeUsage(TypeDefinition type, EngineModule[] moduleListFromSceneData = null)
        {
            // If we do not require additional processing, we can stop here.
            if (NoAdditionalProcessingNeeded(type))
                return;

            if (Context.EngineStripping.IsUnityObjectInEngineModule(type))
            {
                MarkModuleOf(type, moduleListFromSceneData);
                return;
            }

            if (Context.EngineStripping.DerivesFromUnityObjectInEngineModule(type, out TypeDefinition resolvedBaseType))
            {
                MarkModuleOf(resolvedBaseType, moduleListFromSceneData);
            }
        }

        void MarkRequiredByNativeMember(ICustomAttributeProvider required)
        {
            _noFurtherProcessingNeeded.Add(required);

            if (required is FieldDefinition field)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                MarkField(field);
                // We need to keep the entire class structure out to the MonoBehaviour base.
                // Internal variables migth be referencable by serialization.
                ProcessForNativeDependency(field);
            }
            else if (required is PropertyDefinition property)
            {
                if (Context.DisableRequiredByNativeForFieldsAndProperties)
                    return;

                // Some older native assemblies, like .NET Mono standard assemblies, contain duplicate `RequiredByNativeCode` attributes on property entries.
                // The way that tracing of methods works, is that we depend on the state of the business logic filters to tell whether we ought to revisit a method
                // or not. In the case of properties that are set to auto, we can end up causing the entire annotation structure to balloon, simply cause this duplication.
                if (_markedProperties.Contains(property))
                    return;
                _markedProperties.Add(property);

                MarkProperty(property);
                MarkMethodIfNotNull(property.GetMethod);
                MarkMethodIfNotNull(property.SetMethod);
                // See comment in FieldDefinition case above.
                ProcessForNativeDependency(property);
            }
            else if (required is EventDefinition)
            {
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on events");
            }
            else if (required is MethodDefinition method)
            {
                MarkMethod(method);
                ProcessForNativeDependency(method);

                if (Context.KeepOverloadsOfRequiredByNative)
                {
                    // Try to keep all overloads of a method that are [RequiredByNative]
                    // The annotation does not allow us to select specific overloads, (Eg: (Type member, string name) vs (string name, Type member))
                    // and therefore we have to protect all of them to be safe
                    // We can only protect 1 level deep, so if generated code uses overloads of .ctor specified by a [RequiredByNative]
                    // overloads of .ctor will still be stripped. That's OK, given this is mostly a temp fix which only applies to MonoBehaviour.ctor
                    // Specifically, we need to keep MonoBehaviour.ctor(string) & MonoBehaviour.ctor() but right now the annotation only specifies
                    // MonoBehaviour.ctor(string).
                    //
                    // Common case that requires this feature:
                    // Generated code overloads .ctor, calling `base(overloadParam)`, where the [RequiredByNative] annotation has no args
                    var overloads = method.Overloads().ToArray();
                    if (overloads.Length > 0)
                    {
                        using (Tracer.PushScoped($"RequiredByNative Overload : {required}"))
                        {
                            foreach (var overload in overloads)
                                MarkMethod(overload);
                        }
                    }
                }
            }
            else if (required is TypeDefinition type)
            {
                MarkType(type);
            }
            else if (required is ModuleDefinition)
            {
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on modules");
            }
            else if (required is AssemblyDefinition)
            {
                throw new NotSupportedException("RequiredByNativeCodeAttribute is not supported on assemblies");
            }
            else
            {
                throw new InvalidOperationException($"Unhandled ICustomAttributeProvider type during RequiredByNativeCodeAttribute processing : {required}");
            }
        }
    }
}
