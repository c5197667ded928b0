/*
 * Extends the mark step so Windows Runtime interop keeps working after linking. It keeps Windows
 * Runtime attributes and the public methods of linked Windows metadata modules. It also marks
 * types across the projection between Windows Runtime and CLR types in both directions, and the
 * factory or static-interface methods that match constructors and static methods. Further handling
 * marks the adapter and helper members needed by the projected collection, bindable vector,
 * ICommand and DateTime types, and managed overrides of methods on composable imported bases.
 * Queue processing is turned on only once a module loaded from a .winmd file is marked.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;

namespace AlreTro.Steps.Marking
{
    public class WindowsRuntimeMarking : BaseLazyMarkStepExtension
    {
        public WindowsRuntimeMarking(IMarkStepCallbacks callbacks)
            : base(callbacks)
        {
        }

        /// <summary>
        /// Shared projection table, used to map types both to Windows Runtime and to CLR.
        /// </summary>
        WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get { return Context.WindowsRuntimeProjections; }
        }

        /// <summary>
        /// A module counts as Windows metadata here only by its file name ending in ".winmd".
        /// </summary>
        bool AreAnyWinmdAssembliesMarked()
        {
            return Context.GetAssemblies().Where(asm => asm.MainModule.FileName.EndsWith(".winmd")).Any(asm => Annotations.IsMarked(asm.MainModule));
        }

        /// <summary>
        /// Re-evaluated on each read, so processing starts as soon as any .winmd module becomes
        /// marked.
        /// </summary>
        protected override bool ShouldProcessQueue => AreAnyWinmdAssembliesMarked();

        /// <summary>
        /// Windows Runtime attributes are always kept: value is set to true and the method returns
        /// true to report that it decided; any other attribute is left to the base.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (Utilities.IsWindowsRuntimeAttribute(ca))
            {
                value = true;
                return true;
            }

            return base.ShouldMarkCustomAttribute(ca, provider, out value);
        }

        /// <summary>
        /// Runs only for assemblies whose action is Link and whose main module is managed Windows
        /// metadata; elsewhere it returns without marking.
        /// </summary>
        public override void InitializeAssembly(AssemblyDefinition assembly)
        {
            if (Context.Annotations.GetAction(assembly) != Mono.Linker.AssemblyAction.Link)
                return;

            var module = assembly.MainModule;
            if (module.MetadataKind != MetadataKind.ManagedWindowsMetadata)
                return;

            // module.Types holds top-level types only, so nested types are not reached by this
            // loop.
            foreach (var type in module.Types)
            {
                // Interfaces are skipped; only public classes and structs have their public
                // methods marked.
                if (!type.IsPublic || type.IsInterface)
                    continue;

                foreach (var method in type.Methods)
                {
                    if (!method.IsPublic)
                        continue;

                    MarkMethod(method);
                    // A public static method also pulls in its static-interface counterparts, and
                    // a public constructor pulls in its factory method.
                    MarkFactoryMethod(method);
                }
            }
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Both handlers run for every type; the first returns early for imported and Windows
            // Runtime types, so in practice it handles managed types only.
            DoAdditionalTypeProcessingForOverriddenInteropMethods(type);
            DoAdditionalTypeProcessingForWindowsRuntimeType(type);
        }

        /// <summary>
        /// A Windows Runtime method gets its factory or static counterparts marked; for a managed
        /// method, every method of the Windows Runtime projection of its declaring type is marked
        /// when such a projection exists.
        /// </summary>
        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            if (method.DeclaringType.IsWindowsRuntime)
            {
                MarkFactoryMethod(method);
                return;
            }

            var projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
            if (projected != method.DeclaringType)
                MarkMethods(projected);
        }

        /// <summary>
        /// For a static method, each StaticAttribute on the declaring type names an interface; that
        /// interface's methods with the same name and a signature matching apart from static-ness
        /// are marked, together with the method's explicit overrides. A constructor goes to the
        /// factory search, and any other instance method is left alone.
        /// </summary>
        void MarkFactoryMethod(MethodDefinition method)
        {
            if (method.IsStatic)
            {
                foreach (var methodOverride in method.DeclaringType.CustomAttributes.Where(ca => ca.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "StaticAttribute"))
                    .Select(ca => (TypeReference)ca.ConstructorArguments[0].Value)
                    .Select(i => i.Resolve())
                    .SelectMany(i => i.Methods)
                    .Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method))
                    .Concat(method.Overrides))
                {
                    MarkMethod(methodOverride);
                }
            }
            else if (method.IsConstructor)
                MarkWindowsRuntimeFactory(method);
        }

        /// <summary>
        /// Marks the extra members that three projected Windows Runtime interfaces need: the
        /// read-only view constructors for IMap and IVector GetView, the adapter for
        /// IBindableVector GetView, and the helpers for ICommand.
        /// </summary>
        public override void ProcessMethod(MethodDefinition method)
        {
            var declaringType = method.DeclaringType;

            if ((declaringType.IsWindowsRuntime) && (declaringType.Namespace == "Windows.Foundation.Collections"))
            {
                bool iMap = declaringType.Name == "IMap`2";
                bool iVector = declaringType.Name == "IVector`1";

                if ((iMap || iVector) && method.Name == "GetView")
                {
                    // IMap`2 maps to ReadOnlyDictionary`2 built from IDictionary`2; IVector`1 maps
                    // to ReadOnlyCollection`1 built from IList`1.
                    string viewTypeName = iMap ? "ReadOnlyDictionary`2" : "ReadOnlyCollection`1";
                    string backingTypeName = iMap ? "IDictionary`2" : "IList`1";

                    // Using the scope of Void points the reference at the core library, so Resolve
                    // finds the definition of the view type there.
                    var viewType = new TypeReference("System.Collections.ObjectModel", viewTypeName, declaringType.Module,
                        declaringType.Module.TypeSystem.Void.Scope
                        ).Resolve();

                    foreach (var constructor in viewType.Methods)
                    {
                        if (!constructor.HasThis || !constructor.IsConstructor || constructor.Parameters.Count != 1)
                            continue; // not the constructor we're interested in

                        var parameterType = constructor.Parameters[0].ParameterType.Resolve();
                        // Of the single-parameter instance constructors, only the one taking the
                        // generic backing interface is marked, e.g. ReadOnlyCollection`1(IList`1).
                        if (parameterType.Namespace == "System.Collections.Generic" && parameterType.Name == backingTypeName)
                        {
                            MarkMethod(constructor);
                        }
                    }
                }
            }

            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Interop" && declaringType.Name == "IBindableVector" &&
                method.Name == "GetView")
            {
                // Preserve the type used to adapt the non-Windows Runtime IList indexer interface as a Windows Runtime interface.
                var adapterAssembly = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                // If the adapter assembly cannot be resolved, the exception is swallowed and
                // nothing is marked for it.
                var adapterType = new TypeReference("System.Runtime.InteropServices.WindowsRuntime.Xaml", "ListToBindableVectorViewAdapter",
                    declaringType.Module, adapterAssembly);
                try
                {
                    var resolvedType = adapterType.Resolve();
                    if (resolvedType != null)
                    {
                        foreach (var constructor in resolvedType.Methods)
                        {
                            if (constructor.IsConstructor)
                                MarkMethod(constructor);
                        }
                    }
                }
                catch (AssemblyResolutionException) { }
            }

            if (declaringType.IsWindowsRuntime && declaringType.Namespace == "Windows.UI.Xaml.Input" && declaringType.Name == "ICommand")
            {
                // Preserve the type used to adapt the non-Windows Runtime ICommand interface as a Windows Runtime interface.
                var adapterAssembly = new AssemblyNameReference("System.Runtime.WindowsRuntime.UI.Xaml", new System.Version(4, 0, 0, 0));
                // Every method of the helper type is marked once it resolves; a failed assembly
                // resolution is ignored, as above.
                var adapterType = new TypeReference("Windows.UI.Xaml.Input", "ICommandEventHelper", declaringType.Module, adapterAssembly);
                try
                {
                    var resolvedType = adapterType.Resolve();
                    if (resolvedType != null)
                        MarkMethods(resolvedType);
                }
                catch (AssemblyResolutionException) { }

                // Mark corresponding WindowsRuntimeMarshal methods so they can be found via reflection
                var windowsRuntimeMarshalType =
                    new TypeReference("System.Runtime.InteropServices.WindowsRuntime", "WindowsRuntimeMarshal",
                        declaringType.Module, declaringType.Module.TypeSystem.Object.Scope).Resolve();

                // Picks the AddEventHandler overload with three parameters and the
                // RemoveEventHandler overload with two; either is marked only if it exists.
                var addHandlerMethod = windowsRuntimeMarshalType.Methods.SingleOrDefault(m => m.Name == "AddEventHandler" && m.Parameters.Count == 3);
                if (addHandlerMethod != null)
                    MarkMethod(addHandlerMethod);

                var removeHandlerMethod = windowsRuntimeMarshalType.Methods.SingleOrDefault(m => m.Name == "RemoveEventHandler" && m.Parameters.Count == 2);
                if (removeHandlerMethod != null)
                    MarkMethod(removeHandlerMethod);
            }
        }

        /// <summary>
        /// For a Windows Runtime type, marks its CLR projection and, for a projected class, the
        /// factory of each constructor. It then marks what instantiated types need and records each
        /// interface carrying OverridableAttribute. For a managed type, only its Windows Runtime
        /// projection is marked.
        /// </summary>
        void DoAdditionalTypeProcessingForWindowsRuntimeType(TypeDefinition type)
        {
            if (type.IsWindowsRuntime)
            {
                var clrType = WindowsRuntimeProjections.ProjectToClr(type);
                if (clrType != type)
                {
                    MarkType(clrType);

                    // Interfaces and value types have no factories, so only classes go through the
                    // constructor loop.
                    if (!type.IsInterface && !type.IsValueType)
                    {
                        // Mark all the constructors in the metadata so that we can find the corresponding factory method on the object.
                        foreach (var method in type.Methods)
                        {
                            if (!method.IsConstructor)
                                continue;

                            MarkWindowsRuntimeFactory(method);
                        }
                    }
                }

                MarkRequirementsForInstantiatedTypes(type);

                var interfaces = type.Interfaces;
                for (int i = 0, count = interfaces.Count; i < count; i++)
                {
                    var attrs = interfaces[i].CustomAttributes;
                    for (int attrCount = attrs.Count, j = 0; j < attrCount; j++)
                    {
                        var attrType = attrs[j].AttributeType;
                        if (attrType.Namespace == "Windows.Foundation.Metadata" && attrType.Name == "OverridableAttribute")
                        {
                            // Only the first OverridableAttribute on an interface is acted on; an
                            // interface that fails to resolve is skipped.
                            var resolved = ResolveTypeDefinition(interfaces[i].InterfaceType);
                            if (resolved == null)
                                break;
                            Annotations.AddOverridableWindowsRuntimeInterface(resolved);
                            // Struct parameters of an overridable interface's methods are kept,
                            // since managed overrides will receive them.
                            MarkStructParameterTypes(resolved.Methods);
                            break;
                        }
                    }
                }
            }
            else
            {
                var winRTType = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
                if (winRTType != type)
                {
                    MarkType(winRTType);
                }
            }

            // Windows.Foundation.DateTime also keeps DateTimeOffset.ToLocalTime(bool), the
            // one-parameter Boolean overload.
            if ((type.IsWindowsRuntime) && (type.Namespace == "Windows.Foundation") && (type.Name == "DateTime"))
            {
                var dateTimeOffset = new TypeReference("System", "DateTimeOffset", type.Module, type.Module.TypeSystem.Object.Scope).Resolve();

                var dateTimeOffsetToLocalTime = dateTimeOffset.Methods.SingleOrDefault(m => m.Name == "ToLocalTime" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.Boolean);
                if (dateTimeOffsetToLocalTime != null)
                    MarkMethod(dateTimeOffsetToLocalTime);
            }
        }

        /// <summary>
        /// Handles managed types only. Any managed interface with a Windows Runtime projection has
        /// all its methods marked, along with all methods of the projected interface. Also, any
        /// override of a method introduced on an imported or Windows Runtime base that carries
        /// ComposableAttribute is marked.
        /// </summary>
        void DoAdditionalTypeProcessingForOverriddenInteropMethods(TypeDefinition type)
        {
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                foreach (var i in type.Interfaces)
                {
                    var resolved = ResolveTypeDefinition(i.InterfaceType);
                    if (resolved == null || resolved.IsImport || resolved.IsWindowsRuntime)
                        continue;

                    var projected = WindowsRuntimeProjections.ProjectToWindowsRuntime(resolved);
                    if (projected != resolved)
                    {
                        MarkMethods(resolved);
                        MarkMethods(projected);
                    }
                }
            }

            // Value types cannot derive from composable classes, and a null base type means an
            // interface or the root type, so there is nothing to override.
            if (type.IsValueType || type.BaseType == null)
                return;

            var methods = type.Methods;
            for (int i = 0, len = methods.Count; i < len; i++)
            {
                var method = methods[i];
                // Virtual without NewSlot means the method overrides an inherited slot.
                if (method.IsVirtual && !method.IsNewSlot)
                {
                    // A null list means no base methods were recorded for this override.
                    var bases = Annotations.GetBaseMethods(method);
                    if (bases == null)
                        continue;

                    for (var j = 0; j < bases.Count; j++)
                    {
                        var @base = bases[j];

                        // Only a base method that itself opens the slot is tested for an imported
                        // or Windows Runtime declaring type.
                        if (!@base.IsNewSlot)
                            continue;

                        var declaringType = @base.DeclaringType;
                        if (!declaringType.IsImport && !declaringType.IsWindowsRuntime)
                            continue;

                        var declaringTypeAttributes = declaringType.CustomAttributes;
                        for (var k = 0; k < declaringTypeAttributes.Count; k++)
                        {
                            var attrType = declaringTypeAttributes[k].AttributeType;
                            if (attrType.Namespace == "Windows.Foundation.Metadata" && attrType.Name == "ComposableAttribute")
                            {
                                // Marking can happen once per matching base method; the break only
                                // leaves the attribute scan for that base.
                                MarkMethod(method);
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only parameters whose MetadataType is ValueType are marked; primitives such as int carry
        /// their own MetadataType and are not.
        /// </summary>
        void MarkStructParameterTypes(Mono.Collections.Generic.Collection<MethodDefinition> methods)
        {
            for (int methodCount = methods.Count, i = 0; i < methodCount; i++)
            {
                var parameters = methods[i].Parameters;
                for (int paramCount = parameters.Count, j = 0; j < paramCount; j++)
                {
                    var paramType = parameters[j].ParameterType;
                    if (paramType.MetadataType == MetadataType.ValueType)
                        MarkType(paramType);
                }
            }
        }

        /// <summary>
        /// Looks at the ActivatableAttribute and ComposableAttribute entries on the constructor's
        /// declaring type. Each one whose first argument is a System.Type names a factory
        /// interface. A factory method matches when it is an instance method returning exactly the
        /// CLR projection of the declaring type and its leading parameters equal the constructor's,
        /// with enums compared as their underlying type. Each match, with its attribute, is marked.
        /// </summary>
        void MarkWindowsRuntimeFactory(MethodDefinition method)
        {
            var factoryAttributes = method.DeclaringType.CustomAttributes.Where(a =>
                a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ActivatableAttribute")
                || a.AttributeType.FullNameEquals("Windows.Foundation.Metadata", "ComposableAttribute"));


            var declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);

            foreach (var attribute in factoryAttributes)
            {
                // Attribute forms whose first argument is not a System.Type name no factory
                // interface and are skipped.
                var activatableRuntimeType = attribute.ConstructorArguments[0];
                if (!activatableRuntimeType.Type.FullNameEquals("System", "Type"))
                {
                    continue;
                }

                var factoryType = ((TypeReference)activatableRuntimeType.Value).Resolve();

                foreach (var factoryMethod in factoryType.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr, TypeComparisonMode.Exact)))
                {
                    // Composable factories take two extra trailing parameters: a constructor
                    // (string) matches a factory (string, object, out object) with three
                    // parameters, while an Activatable factory must have exactly one.
                    var composableOffset = attribute.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
                    // Check arguments
                    if (factoryMethod.Parameters.Count != method.Parameters.Count + composableOffset)
                        continue;

                    // Only the leading parameters shared with the constructor are compared; the
                    // composable extras are checked separately below.
                    var typesMatch = true;
                    for (var i = 0; i < method.Parameters.Count; i++)
                    {
                        if (TypeReferenceEqualityComparer.AreEqual(AsUnderlyingType(factoryMethod.Parameters[i].ParameterType), AsUnderlyingType(method.Parameters[i].ParameterType), TypeComparisonMode.Exact))
                            continue;

                        typesMatch = false;
                        break;
                    }
                    if (!typesMatch)
                        continue;

                    // ComposableAttribute has extra parameters for inner and base (out) types
                    if (composableOffset != 0)
                    {
                        if (!factoryMethod.Parameters[factoryMethod.Parameters.Count - 2].ParameterType.FullNameEquals("System", "Object"))
                            continue;
                        // Object& is the by-reference form that an out object parameter has in
                        // metadata.
                        if (!factoryMethod.Parameters[factoryMethod.Parameters.Count - 1].ParameterType.FullNameEquals("System", "Object&"))
                            continue;
                    }

                    // The actual type of the parameter can be different than the one on the constructor.
                    // They just need to convert to each other at the IL level. For example with a 'int' and an 'enum'.
                    // We can't check here if they actually fit as it would require de-generifying the source and target types.

                    // So just preserve the factory attribute + method
                    MarkCustomAttribute(attribute);
                    MarkMethod(factoryMethod);
                }
            }
        }

        // An enum and its underlying type convert to each other at the IL level
        static TypeReference AsUnderlyingType(TypeReference type)
        {
            // If the type does not resolve or is not an enum, it is returned unchanged; an enum
            // backed by int becomes Int32.
            var definition = type.Resolve();
            return definition != null && definition.IsEnum ? definition.GetEnumUnderlyingType() : type;
        }
    }
}
