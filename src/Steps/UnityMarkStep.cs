using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker.Steps;
using AlreTro.Steps.Marking;
using Unity.IL2CPP.Common.Profiles;

namespace AlreTro.Steps
{
    // The mark step with the engine-aware extensions: every hook of the base goes to each active extension.
    public class UnityMarkStep : MarkStep, IMarkStepCallbacks
    {
        delegate bool Decision(BaseMarkStepExtension extension, out bool value);

        readonly List<BaseMarkStepExtension> _extensions = new List<BaseMarkStepExtension>();

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        protected override void Initialize()
        {
            _extensions.Add(new UnityMarking(this));
            _extensions.Add(new StrippingControlsMarking(this));
            _extensions.Add(new StubbingMarking(this));
            if (Context.Resolver.IgnoreUnresolved || Context.Annotations.StubbedTokens.Any())
                _extensions.Add(new UnresolvedStubMarking(this));
            if (Context.DotnetProfile == Profile.UnityTiny)
                _extensions.Add(new TinyProfileMarking(this));
            if (Context.TinyStandardGenerationMode)
                _extensions.Add(new TinyStandardMarking(this));
            _extensions.Add(new WindowsRuntimeMarking(this));
            _extensions.Add(new XRSubsystemMarking(this));
            if (Context.EnableImprovedReflection)
                _extensions.Add(new ReflectionMarking(this));
            _extensions.Add(new ClassLibraryMarking(this));
            if (!(Context.ExcludedFeatures?.Contains("com") ?? false))
                _extensions.Add(new ComMarking(this));
            _extensions.Add(new CommonRuntimeMarking(this));
            if (!Context.DisableEngineModuleSupport)
                _extensions.Add(new EngineStrippingMarking(this));
            if (Context.DotnetRuntime == DotnetRuntime.Il2Cpp)
                _extensions.Add(new Il2CppMarking(this));
            _extensions.Add(new IntPtrMarking(this));
            _extensions.Add(new MonoBehaviourMarking(this));

            base.Initialize();
            ForEach(e => e.Initialize());
        }

        void ForEach(Action<BaseMarkStepExtension> hook)
        {
            foreach (var extension in _extensions)
                hook(extension);
        }

        // The first extension that decides gives the answer; otherwise the base one applies.
        bool Decide(Decision decision, Func<bool> fallback)
        {
            foreach (var extension in _extensions)
            {
                if (decision(extension, out var value))
                    return value;
            }
            return fallback();
        }

        protected override void InitializeAssembly(AssemblyDefinition assembly)
        {
            base.InitializeAssembly(assembly);
            ForEach(e => e.InitializeAssembly(assembly));
        }

        protected override void ProcessMethod(MethodDefinition method)
        {
            base.ProcessMethod(method);
            ForEach(e => e.ProcessMethod(method));
        }

        protected override void DoAdditionalTypeProcessing(TypeDefinition type) => ForEach(e => e.DoAdditionalTypeProcessing(type));

        protected override void DoAdditionalMethodProcessing(MethodDefinition method) => ForEach(e => e.DoAdditionalMethodProcessing(method));

        protected override void DoAdditionalFieldProcessing(FieldDefinition field) => ForEach(e => e.DoAdditionalFieldProcessing(field));

        protected override void DoAdditionalPropertyProcessing(PropertyDefinition property) => ForEach(e => e.DoAdditionalPropertyProcessing(property));

        protected override void DoAdditionalEventProcessing(EventDefinition @event) => ForEach(e => e.DoAdditionalEventProcessing(@event));

        protected override void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type) => ForEach(e => e.DoAdditionalInstantiatedTypeProcessing(type));

        protected override void DoAdditionalProcessing() => ForEach(e => e.DoAdditionalProcessing());

        protected override void DoAdditionalMethodBodyProcessing(MethodBody body) => ForEach(e => e.DoAdditionalMethodBodyProcessing(body));

        protected override void MarkThingsUsedViaReflection(MethodBody body) => ForEach(e => e.MarkThingsUsedViaReflection(body));

        protected override void HandleUnresolvedType(TypeReference reference) => ForEach(e => e.HandleUnresolvedType(reference));

        protected override void HandleUnresolvedMethod(MethodReference reference) => ForEach(e => e.HandleUnresolvedMethod(reference));

        protected override bool ProcessReflectionDependency(MethodBody body, Instruction instruction) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.ProcessReflectionDependency(body, instruction, out v), () => base.ProcessReflectionDependency(body, instruction));

        protected override bool ShouldMarkCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.ShouldMarkCustomAttribute(attribute, provider, out v), () => base.ShouldMarkCustomAttribute(attribute, provider));

        protected override bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor, out v),
                () => base.ShouldMarkTopLevelCustomAttribute(attribute, provider, resolvedConstructor));

        protected override bool ShouldParseMethodBody(MethodDefinition method) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.ShouldParseMethodBody(method, out v), () => base.ShouldParseMethodBody(method));

        protected override bool AlwaysMarkTypeAsInstantiated(TypeDefinition type) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.AlwaysMarkTypeAsInstantiated(type, out v), () => base.AlwaysMarkTypeAsInstantiated(type));

        protected override bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method) =>
            Decide((BaseMarkStepExtension e, out bool v) => e.ShouldSkipMethodRequiredForInstantiatedType(method, out v), () => base.ShouldSkipMethodRequiredForInstantiatedType(method));

        void IMarkStepCallbacks.MarkCustomAttribute(CustomAttribute attribute) => MarkCustomAttribute(attribute);
        void IMarkStepCallbacks.MarkMethod(MethodReference method) => MarkMethod(method);
        void IMarkStepCallbacks.MarkType(TypeReference type) => MarkType(type);
        void IMarkStepCallbacks.MarkMethods(TypeDefinition type) => MarkMethods(type);
        void IMarkStepCallbacks.MarkField(FieldReference reference) => MarkField(reference);
        void IMarkStepCallbacks.MarkProperty(PropertyDefinition prop) => MarkProperty(prop);
        void IMarkStepCallbacks.MarkEvent(EventDefinition @event) => MarkEvent(@event);
        void IMarkStepCallbacks.MarkDefaultConstructor(TypeDefinition type) => MarkDefaultConstructor(type);
        void IMarkStepCallbacks.MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation) => MarkInterfaceImplementation(interfaceImplementation);
        void IMarkStepCallbacks.MarkMethodIfNotNull(MethodReference method) => MarkMethodIfNotNull(method);
        void IMarkStepCallbacks.MarkMethodBody(MethodBody body) => MarkMethodBody(body);
        void IMarkStepCallbacks.MarkRequirementsForInstantiatedTypes(TypeDefinition type) => MarkRequirementsForInstantiatedTypes(type);
        void IMarkStepCallbacks.HandleUnresolvedType(TypeReference reference) => HandleUnresolvedType(reference);
        void IMarkStepCallbacks.HandleUnresolvedMethod(MethodReference reference) => HandleUnresolvedMethod(reference);
        TypeDefinition IMarkStepCallbacks.ResolveTypeDefinition(TypeReference type) => ResolveTypeDefinition(type);
        void IMarkStepCallbacks.MarkIndirectlyCalledMethod(MethodDefinition method) => MarkIndirectlyCalledMethod(method);
    }
}
