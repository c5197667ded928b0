using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using AlreTro.EngineStripping;
using AlreTro.Modification.Extensions;
using static AlreTro.EngineStripping.ModuleDependencyRules;
using static AlreTro.EngineStripping.ModuleMarkingRules;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        const string s_CryptoNamespace = "System.Security.Cryptography";

        private static readonly string[] WebRequestDependencies =
        {
                "System.Net.HttpRequestCreator, System",
                "System.Net.FileWebRequestCreator, System",
                "System.Net.FtpRequestCreator, System",
        };

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
            DoAdditionalMethodProcessingForUnityTls(method);
            DoAdditionalMethodProcessingForBinaryCompatibility(method);
        }

        void DoAdditionalMethodProcessingForBinaryCompatibility(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace != "System.Xml" || method.DeclaringType.Name != "BinaryCompatibility" || method.Name != ".cctor")
                return;

            var mscorlib = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == "mscorlib");

            if (mscorlib == null)
                return;

            var urt = mscorlib.MainModule.GetType("System.Runtime.Versioning.BinaryCompatibility");

            if (urt == null)
                return;

            var property = urt.Properties.SingleOrDefault(p => p.Name == "TargetsAtLeast_Desktop_V4_5_2");

            if (property == null)
                return;

            MarkProperty(property);
            MarkMethod(property.GetMethod);
        }

        void DoAdditionalMethodProcessingForUnityTls(MethodDefinition method)
        {
            var type = method.DeclaringType;
            if (!UnityTlsHelpers.IsUnityTlsIsSupportedMethod(method))
                return;

            using (Tracer.PushScoped(method))
            {
                // Ensure Mono.Unity.UnityTlsProvider is kept with all members
                var unityTlsProvider = type.Module.GetType("Mono.Unity.UnityTlsProvider");
                if (unityTlsProvider == null)
                    throw new InvalidOperationException($"Unable to locate `Mono.Unity.UnityTlsProvider` in assembly `{type.Module.Assembly.Name.Name}`");
                MarkTypeAndAllMembers(unityTlsProvider);

                // Ensure ConsumingDotNetTlsProvider.UnityTls.unitytls_interface_struct is kept, with default constructor but no methods
                var unityTlsInterfaceStruct = type.NestedTypes.FirstOrDefault(t => t.Name == "unitytls_interface_struct");
                if (unityTlsInterfaceStruct == null)
                    throw new InvalidOperationException($"Unable to locate `{"unitytls_interface_struct"}` as nested type on `{type}`");
                MarkTypeAndMembers(unityTlsInterfaceStruct, methods: false, fields: false);
                MarkDefaultConstructor(unityTlsInterfaceStruct);
            }
        }

        void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            if (method.DeclaringType.Namespace != s_CryptoNamespace || method.DeclaringType.Name != "CryptoConfig" || method.Name != "CreateFromName")
                return;

            using (Tracer.PushScoped(method))
            {
                // This is where CreateFromName is used with string literals in System.Security.Cryptography
                // We could chase down string literal loads on line before any call to CreateFromName
                // But there also other calls within System.Security.Cryptography that need to be chased down
                // So for now, just including all the types

                MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                MarkCryptoType("DSASignatureDescription");

                MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));

                MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));

                MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");

                MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));

                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));

                MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
            }
        }

        void MarkCryptoType(string typeName)
        {
            // From https://docs.microsoft.com/en-us/dotnet/framework/configure-apps/file-schema/wcf/generalsecuritysection
            // We could also try and do something more to statically evaluate CreateFromName calls
            // but not a priority for now.
            var referencedType = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (referencedType == null)
                referencedType = FindCryptoTypeInAssembly(typeName, "System.Core");

            if (referencedType == null)
                return;

            MarkType(referencedType);
            MarkDefaultConstructor(referencedType);
        }

        TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            var system = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (system == null)
                return null;

            // Use legacy namespace
            return system.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        void MarkCryptoType(Type type)
        {
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception("Unexpected security type: " + type);
            MarkCryptoType(type.Name);
        }

        void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            // In .NET 4.0, System.Net.WebRequest contains a LOT of unwanted dependencies in the form of concrete
            // WebRequest classes + their dependency.
            // The WebRequest class creates those dependencies in its static constructor.  Since we can't automatically
            // infer what dependencies we actually need because of a lack of static analysis, we have to manually patch
            // this aspect.   We add a workaround to at least predefine the requests that the trimmer will find in its
            // references and will keep.  That means the only extra dependency we may still pull in unwantedly depends on
            // what assemblies we're linking against (which may define more than one WebRequest subclass).
            //
            // This will *incorrectly* keep an extra dependency such as HttpWebRequest in the following scenarios:
            //
            //    1. You're using System.dll from .NET 4.0, and:
            //    2. You're not using WebRequest or HttpWebRequest in your build, and:
            //    3. Any other assembly that's part of the build uses System.Net.HttpRequestCreator
            if (!type.FullNameEquals("System.Net", "WebRequest"))
                return;

            // Double check that we're in System.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // Also double check we're not given a stripped WebRequest.
            if (type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic) == null)
                return;

            // Mark every WebRequest type thats referenced by the BCL
            // without this, HttpRequestCreator would be the only webrequest present in the code
            var references = WebRequestDependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null);
            foreach (var reference in references)
            {
                MarkType(reference);
                MarkMethods(reference);
            }
        }
    }

    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
        }

        void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                bool hasInteropInterface = false;
                foreach (var implInterface in type.Interfaces)
                {
                    var resolved = ResolveTypeDefinition(implInterface.InterfaceType);

                    if (resolved == null)
                        continue;

                    if (!resolved.IsImport && !resolved.IsWindowsRuntime)
                        continue;

                    hasInteropInterface = true;
                    MarkMethods(resolved);
                }

                if (hasInteropInterface)
                    MarkRequirementsForInstantiatedTypes(type);
            }
        }

    }

    public class CommonRuntimeMarking : BaseMarkStepExtension
    {
        public CommonRuntimeMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (ca.AttributeType.Name == "MonoPInvokeCallbackAttribute")
            {
                value = true;
                return true;
            }
            if (ca.AttributeType.Name == "UnmanagedFunctionPointerAttribute")
            {
                value = true;
                return true;
            }
            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }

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

                    TypeReference operand = instruction.Operand as TypeReference;
                    var resolved = operand?.Resolve();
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
                foreach (var @required in Annotations.EngineStripping.RequiredByNativeMembersFor(module))
                    MarkRequiredByNativeMember(@required);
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
                        using (Tracer.PushScoped($"RequiredByNative Overload : {@required}"))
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

    public class Il2CppMarking : BaseMarkStepExtension
    {
        public Il2CppMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            // For IL2CPP compilation a lot of compiler options are controlled via attributes
            if (CompilerServicesSupport.IsSetOptionAttribute(ca))
            {
                value = true;
                return true;
            }

            if (Context.KeepUsedAttributeTypesOnly && ca.AttributeType.Name == "ContextStaticAttribute" && ca.AttributeType.Namespace == "System")
            {
                value = false;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }
    }

    public class IntPtrMarking : BaseMarkStepExtension
    {
        public IntPtrMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (!IsInUnityNamespace(type))
                return;

            PreserveIntPtrFieldsInType(type);
        }

        void PreserveIntPtrFieldsInType(TypeDefinition type)
        {
            PreserveAllIntPtrFields(type);

            foreach (var nested in type.NestedTypes)
                PreserveIntPtrFieldsInType(nested);
        }

        void PreserveAllIntPtrFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                if (field.FieldType.MetadataType == MetadataType.IntPtr)
                    MarkField(field);
            }
        }

        bool IsInUnityNamespace(TypeDefinition type)
        {
            return type.Namespace.StartsWith("UnityEngine") || type.Namespace.StartsWith("UnityEditor");
        }
    }

    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;

            if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                return;

            _processed.Add(type);
            MarkNeededFields(type);
            MarkNeededMethods(type);
        }

        void MarkNeededFields(TypeDefinition type)
        {
            foreach (var field in FieldsToMarkFor(type))
                MarkField(field);
        }

        void MarkNeededMethods(TypeDefinition type)
        {
            foreach (var method in MethodsToMarkFor(type))
            {
                MarkMethod(method);
            }
        }

        IEnumerable<FieldDefinition> FieldsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededFields(type).Where(IsFieldNeeded);
        }

        IEnumerable<MethodDefinition> MethodsToMarkFor(TypeDefinition type)
        {
            return AllPossiblyNeededMethods(type).Where(IsMethodNeeded);
        }

        private bool IsFieldNeeded(FieldDefinition field)
        {
            // We always need to keep all fields of a MonoBehaviour for serialization
            return true;
        }

        private bool IsMethodNeeded(MethodDefinition method)
        {
            if (Context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative)
                return true;

            if (method.NoOrEmptyBody())
                return false;

            return true;
        }

        IEnumerable<FieldDefinition> AllPossiblyNeededFields(TypeDefinition type)
        {
            foreach (var field in type.Fields)
            {
                yield return field;

                foreach (var nested in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType, null))
                    yield return nested;
            }
        }

        IEnumerable<MethodDefinition> AllPossiblyNeededMethods(TypeDefinition type)
        {
            return type.Methods;
        }
    }
}
