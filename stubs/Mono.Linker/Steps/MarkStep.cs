// Stands in for Mono.Linker.Steps.MarkStep: marks everything the roots need, through types, members, bodies and overrides.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
    public class MarkStep : BaseStep
    {
        readonly Queue<MethodDefinition> _queue = new Queue<MethodDefinition>();
        readonly HashSet<MethodDefinition> _queued = new HashSet<MethodDefinition>();
        readonly HashSet<MethodBody> _bodies = new HashSet<MethodBody>();
        readonly HashSet<AssemblyDefinition> _initialized = new HashSet<AssemblyDefinition>();
        readonly HashSet<AssemblyDefinition> _entire = new HashSet<AssemblyDefinition>();
        readonly HashSet<AssemblyDefinition> _scopes = new HashSet<AssemblyDefinition>();
        readonly HashSet<AssemblyDefinition> _bodiless = new HashSet<AssemblyDefinition>();
        readonly HashSet<TypeDefinition> _instantiatedOrBase = new HashSet<TypeDefinition>();
        readonly List<MethodDefinition> _virtuals = new List<MethodDefinition>();
        readonly List<KeyValuePair<CustomAttribute, ICustomAttributeProvider>> _lateAttributes = new List<KeyValuePair<CustomAttribute, ICustomAttributeProvider>>();
        int _progress;
        bool _arraysUsed;

        protected override void Process()
        {
            Initialize();
            while (true)
            {
                var progress = _progress;
                while (_queue.Count > 0)
                {
                    var method = _queue.Dequeue();
                    if (!Annotations.IsProcessed(method))
                        ProcessMethod(method);
                }
                MarkOverrides();
                MarkLateAttributes();
                InitializeNewAssemblies();
                if (_progress != progress)
                    continue;
                DoAdditionalProcessing();
                if (_progress == progress && _queue.Count == 0)
                    break;
            }
            // Written now so that the steps after marking (the report) find the dependencies file complete.
            Tracer.Finish();
        }

        protected virtual void Initialize()
        {
            if (Context.IsOptimizationEnabled(CodeOptimizations.UnreachableBodies))
                MarkNotSupportedExceptionConstructor();
            InitializeNewAssemblies();
        }

        void InitializeNewAssemblies()
        {
            foreach (var assembly in Context.GetAssemblies())
                InitializeOnce(assembly);
        }

        void InitializeOnce(AssemblyDefinition assembly)
        {
            if (!_initialized.Add(assembly))
                return;
            Tracer.Push(assembly, false);
            InitializeAssembly(assembly);
            Tracer.Pop();
        }

        // Assemblies that are kept as they are keep everything; in the others the roots are what the earlier steps marked.
        protected virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
            var action = Annotations.GetAction(assembly);
            if (action == AssemblyAction.Copy || action == AssemblyAction.Save || action == AssemblyAction.Skip)
            {
                MarkEntireAssembly(assembly);
                return;
            }
            foreach (var type in assembly.Modules.SelectMany(m => m.Types))
                InitializeType(type);
        }

        void InitializeType(TypeDefinition type)
        {
            if (Annotations.IsMarked(type))
                MarkType(type);
            foreach (var field in type.Fields.Where(Annotations.IsMarked))
                MarkField(field);
            foreach (var method in type.Methods.Where(m => Annotations.IsMarked(m) || Annotations.GetAction(m) == MethodAction.ForceParse))
                MarkMethod(method);
            foreach (var property in type.Properties.Where(Annotations.IsMarked))
                MarkProperty(property);
            foreach (var @event in type.Events.Where(Annotations.IsMarked))
                MarkEvent(@event);
            foreach (var implementation in type.Interfaces.Where(Annotations.IsMarked))
                MarkInterfaceImplementation(implementation);
            foreach (var nested in type.NestedTypes)
                InitializeType(nested);
        }

        void MarkEntireAssembly(AssemblyDefinition assembly)
        {
            if (!_entire.Add(assembly))
                return;
            _scopes.Add(assembly);
            // A skipped assembly that only uses assemblies kept whole needs nothing from its bodies.
            if (Annotations.GetAction(assembly) == AssemblyAction.Skip && assembly.Modules.SelectMany(m => m.AssemblyReferences).All(IsKeptWhole))
                _bodiless.Add(assembly);
            Annotations.Mark(assembly);
            foreach (var module in assembly.Modules)
            {
                Annotations.Mark(module);
                foreach (var exported in module.ExportedTypes)
                {
                    var target = Resolve(exported.Resolve);
                    if (target != null)
                        MarkType(target);
                }
                foreach (var type in module.GetTypes())
                {
                    MarkType(type);
                    foreach (var field in type.Fields)
                        MarkField(field);
                    MarkMethods(type);
                    foreach (var property in type.Properties)
                        MarkProperty(property);
                    foreach (var @event in type.Events)
                        MarkEvent(@event);
                    foreach (var implementation in type.Interfaces)
                        MarkInterfaceImplementation(implementation);
                }
            }
            MarkTopLevelCustomAttributes(assembly, true);
        }

        bool IsKeptWhole(AssemblyNameReference reference)
        {
            var assembly = Context.GetAssemblies().FirstOrDefault(a => a.Name.Name == reference.Name);
            var action = assembly == null ? AssemblyAction.Skip : Annotations.GetAction(assembly);
            return action == AssemblyAction.Skip || action == AssemblyAction.Copy || action == AssemblyAction.Save;
        }

        void MarkScope(TypeDefinition type)
        {
            var module = type.Module;
            var assembly = module.Assembly;
            if (!Annotations.HasAction(assembly))
                Context.Resolve(module);
            InitializeOnce(assembly);
            if (Annotations.GetAction(assembly) == AssemblyAction.CopyUsed)
                MarkEntireAssembly(assembly);
            Annotations.Mark(module);
            Annotations.Mark(assembly);
            if (_scopes.Add(assembly))
                MarkTopLevelCustomAttributes(assembly, false);
        }

        void MarkTopLevelCustomAttributes(AssemblyDefinition assembly, bool all)
        {
            foreach (var provider in new ICustomAttributeProvider[] { assembly }.Concat(assembly.Modules))
            {
                foreach (var attribute in provider.CustomAttributes)
                {
                    if (all)
                        MarkCustomAttribute(attribute);
                    else if (ShouldMarkTopLevelCustomAttribute(attribute, provider, ResolveMethodDefinition(attribute.Constructor)))
                        MarkCustomAttribute(attribute, provider);
                }
            }
        }

        void MarkNotSupportedExceptionConstructor()
        {
            var module = Context.GetAssemblies().FirstOrDefault()?.MainModule;
            if (module == null)
                return;
            var type = ResolveTypeDefinition(new TypeReference("System", "NotSupportedException", module, module.TypeSystem.CoreLibrary));
            var ctor = type?.Methods.FirstOrDefault(m => m.IsConstructor && !m.IsStatic && m.Parameters.Count == 1 && m.Parameters[0].ParameterType.MetadataType == MetadataType.String);
            if (ctor == null)
                return;
            MarkMethod(ctor);
            Context.MarkedKnownMembers.NotSupportedExceptionCtorString = ctor;
        }

        // Null where a reference does not resolve, also when its assembly is missing.
        static T Resolve<T>(System.Func<T> resolve) where T : class
        {
            try
            {
                return resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
        }

        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return type == null ? null : Resolve(type.Resolve);
        }

        MethodDefinition ResolveMethodDefinition(MethodReference method)
        {
            return Resolve(method.Resolve);
        }

        protected virtual TypeDefinition MarkType(TypeReference reference)
        {
            while (reference is TypeSpecification specification)
            {
                if (reference is GenericInstanceType instance)
                    MarkGenericArguments(instance, instance.ElementType);
                else if (reference is IModifierType modified)
                    MarkType(modified.ModifierType);
                else if (reference is FunctionPointerType pointer)
                {
                    MarkType(pointer.ReturnType);
                    foreach (var parameter in pointer.Parameters)
                        MarkType(parameter.ParameterType);
                    return null;
                }
                else if (reference is ArrayType && !_arraysUsed && reference.Module != null)
                    MarkArrayUse(reference.Module);
                reference = specification.ElementType;
            }
            if (reference == null || reference is GenericParameter)
                return null;

            var type = ResolveTypeDefinition(reference);
            if (type == null)
            {
                if (!Context.Resolver.IgnoreUnresolved)
                    throw new ResolutionException(reference);
                HandleUnresolvedType(reference);
                return null;
            }
            Annotations.Mark(type);
            if (Annotations.IsProcessed(type))
                return type;
            Annotations.SetProcessed(type);
            _progress++;

            Tracer.Push(type, false);
            MarkScope(type);
            MarkType(type.BaseType);
            MarkType(type.DeclaringType);
            MarkCustomAttributes(type);
            MarkSecurityDeclarations(type);
            MarkGenericParameters(type);
            // Types named by descriptors may be created by the runtime itself.
            if (type.IsValueType || (Annotations.IsPreserved(type) && !type.IsAbstract) || AlwaysMarkTypeAsInstantiated(type))
                MarkRequirementsForInstantiatedTypes(type);
            if (type.IsInterface)
            {
                foreach (var implementation in type.Interfaces)
                    MarkInterfaceImplementation(implementation);
            }
            if (type.BaseType?.FullName == "System.MulticastDelegate")
                MarkMethods(type);
            foreach (var field in type.Fields)
            {
                // Enums keep their values; value types and types with a set layout keep their instance fields.
                if (type.IsEnum || (!field.IsStatic && (type.IsValueType || !type.IsAutoLayout)))
                    MarkField(field);
            }
            if (!(type.IsBeforeFieldInit && Context.IsOptimizationEnabled(CodeOptimizations.BeforeFieldInit)))
                MarkMethodIfNotNull(type.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            ApplyPreserveInfo(type);
            DoAdditionalTypeProcessing(type);
            Tracer.Pop();
            return type;
        }

        // Arrays are instances of System.Array, whose interface implementations the runtime dispatches to.
        void MarkArrayUse(ModuleDefinition module)
        {
            _arraysUsed = true;
            var array = ResolveTypeDefinition(new TypeReference("System", "Array", module, module.TypeSystem.CoreLibrary));
            if (array != null)
                MarkRequirementsForInstantiatedTypes(array);
        }

        void ApplyPreserveInfo(TypeDefinition type)
        {
            var preserve = Annotations.GetPreserve(type);
            if (preserve == TypePreserve.All || preserve == TypePreserve.Fields)
            {
                foreach (var field in type.Fields)
                    MarkField(field);
            }
            if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
                MarkMethods(type);
        }

        void MarkGenericArguments(IGenericInstance instance, MemberReference element)
        {
            var definition = element is TypeReference type ? ResolveTypeDefinition(type) : (IGenericParameterProvider)ResolveMethodDefinition((MethodReference)element);
            var parameters = definition?.GenericParameters;
            for (var i = 0; i < instance.GenericArguments.Count; i++)
            {
                var argument = MarkType(instance.GenericArguments[i]);
                // new T() in generic code creates the argument through its default constructor.
                if (argument != null && parameters != null && i < parameters.Count && parameters[i].HasDefaultConstructorConstraint)
                    MarkDefaultConstructor(argument);
            }
        }

        void MarkGenericParameters(IGenericParameterProvider provider)
        {
            if (!provider.HasGenericParameters)
                return;
            foreach (var parameter in provider.GenericParameters)
            {
                MarkCustomAttributes(parameter);
                foreach (var constraint in parameter.Constraints)
                {
                    MarkCustomAttributes(constraint);
                    MarkType(constraint.ConstraintType);
                }
            }
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            foreach (var method in type.Methods)
                MarkMethod(method);
        }

        protected virtual void MarkMethodIfNotNull(MethodReference method)
        {
            if (method != null)
                MarkMethod(method);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            MarkMethodIfNotNull(type.Methods.FirstOrDefault(MethodDefinitionExtensions.IsDefaultConstructor));
        }

        protected virtual void MarkIndirectlyCalledMethod(MethodDefinition method)
        {
            MarkMethod(method);
        }

        protected virtual MethodDefinition MarkMethod(MethodReference reference)
        {
            if (reference is GenericInstanceMethod instance)
            {
                MarkGenericArguments(instance, instance.ElementMethod);
                reference = instance.ElementMethod;
            }
            MarkType(reference.DeclaringType);
            // The methods of multi-dimensional arrays are provided by the runtime.
            if (reference.DeclaringType.IsArray)
                return null;

            var method = ResolveMethodDefinition(reference);
            if (method == null)
            {
                if (!Context.Resolver.IgnoreUnresolved)
                    throw new ResolutionException(reference);
                HandleUnresolvedMethod(reference);
                return null;
            }
            Annotations.Mark(method);
            if (!Annotations.IsProcessed(method) && _queued.Add(method))
            {
                _queue.Enqueue(method);
                _progress++;
            }
            return method;
        }

        protected virtual void ProcessMethod(MethodDefinition method)
        {
            Annotations.SetProcessed(method);
            Tracer.Push(method, false);
            var type = MarkType(method.DeclaringType);
            MarkCustomAttributes(method);
            MarkCustomAttributes(method.MethodReturnType);
            MarkSecurityDeclarations(method);
            MarkType(method.ReturnType);
            foreach (var parameter in method.Parameters)
            {
                MarkCustomAttributes(parameter);
                MarkType(parameter.ParameterType);
            }
            MarkGenericParameters(method);

            foreach (var overridden in method.Overrides)
            {
                var target = MarkMethod(overridden);
                // An explicit implementation needs its type to keep implementing the interface.
                if (target != null && target.DeclaringType.IsInterface)
                {
                    foreach (var implementation in type.Interfaces.Where(i => ResolveTypeDefinition(i.InterfaceType) == target.DeclaringType))
                        MarkInterfaceImplementation(implementation);
                }
            }
            if (method.IsVirtual)
            {
                foreach (var @base in Annotations.GetBaseMethods(method) ?? Enumerable.Empty<MethodDefinition>())
                    MarkMethod(@base);
                if (Annotations.GetOverrides(method) != null)
                    _virtuals.Add(method);
            }
            if (method.IsConstructor && !method.IsStatic && !type.IsAbstract)
                MarkRequirementsForInstantiatedTypes(type);
            // Mono's runtime builds strings through the CreateString method with the constructor's parameters.
            if (method.IsConstructor && type.FullName == "System.String")
            {
                foreach (var create in type.Methods.Where(m => m.Name == "CreateString" && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(method.Parameters.Select(p => p.ParameterType.FullName))))
                    MarkMethod(create);
            }
            if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
                MarkAccessorOwner(method, type);

            if ((!_bodiless.Contains(method.Module.Assembly) && ShouldParseMethodBody(method)) || (method.HasBody && Annotations.GetAction(method) == MethodAction.ForceParse))
                MarkMethodBody(method.Body);
            DoAdditionalMethodProcessing(method);
            Tracer.Pop();
        }

        void MarkAccessorOwner(MethodDefinition method, TypeDefinition type)
        {
            foreach (var property in type.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
                MarkProperty(property);
            foreach (var @event in type.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
                MarkEvent(@event);
        }

        protected virtual void MarkMethodBody(MethodBody body)
        {
            if (!_bodies.Add(body))
                return;
            foreach (var variable in body.Variables)
                MarkType(variable.VariableType);
            foreach (var handler in body.ExceptionHandlers)
                MarkType(handler.CatchType);

            MarkThingsUsedViaReflection(body);
            foreach (var instruction in body.Instructions)
            {
                switch (instruction.Operand)
                {
                    case FieldReference field:
                        MarkField(field);
                        break;
                    case MethodReference method:
                        MarkMethod(method);
                        break;
                    case TypeReference type:
                        MarkType(type);
                        break;
                    case CallSite site:
                        MarkType(site.ReturnType);
                        foreach (var parameter in site.Parameters)
                            MarkType(parameter.ParameterType);
                        break;
                }
                if (instruction.OpCode.FlowControl == FlowControl.Call)
                    ProcessReflectionDependency(body, instruction);
            }
            DoAdditionalMethodBodyProcessing(body);
        }

        protected virtual void MarkField(FieldReference reference)
        {
            MarkType(reference.DeclaringType);
            var field = Resolve(reference.Resolve);
            if (field == null)
            {
                if (!Context.Resolver.IgnoreUnresolved)
                    throw new ResolutionException(reference);
                return;
            }
            Annotations.Mark(field);
            if (Annotations.IsProcessed(field))
                return;
            Annotations.SetProcessed(field);
            _progress++;

            Tracer.Push(field, false);
            MarkType(field.DeclaringType);
            MarkType(field.FieldType);
            MarkCustomAttributes(field);
            if (field.IsStatic)
                MarkMethodIfNotNull(field.DeclaringType.Methods.FirstOrDefault(m => m.IsConstructor && m.IsStatic));
            DoAdditionalFieldProcessing(field);
            Tracer.Pop();
        }

        protected virtual void MarkProperty(PropertyDefinition property)
        {
            Annotations.Mark(property);
            if (Annotations.IsProcessed(property))
                return;
            Annotations.SetProcessed(property);
            _progress++;
            Tracer.Push(property, false);
            MarkType(property.DeclaringType);
            MarkType(property.PropertyType);
            MarkCustomAttributes(property);
            DoAdditionalPropertyProcessing(property);
            Tracer.Pop();
        }

        protected virtual void MarkEvent(EventDefinition @event)
        {
            Annotations.Mark(@event);
            if (Annotations.IsProcessed(@event))
                return;
            Annotations.SetProcessed(@event);
            _progress++;
            Tracer.Push(@event, false);
            MarkType(@event.DeclaringType);
            MarkType(@event.EventType);
            MarkCustomAttributes(@event);
            MarkMethodIfNotNull(@event.AddMethod);
            MarkMethodIfNotNull(@event.RemoveMethod);
            MarkMethodIfNotNull(@event.InvokeMethod);
            DoAdditionalEventProcessing(@event);
            Tracer.Pop();
        }

        protected virtual void MarkInterfaceImplementation(InterfaceImplementation implementation)
        {
            if (Annotations.IsMarked(implementation))
                return;
            Annotations.Mark(implementation);
            _progress++;
            MarkCustomAttributes(implementation);
            MarkType(implementation.InterfaceType);
        }

        // An instantiated type keeps its interfaces and finalizers, and the overrides of marked virtual methods (MarkOverrides).
        protected virtual void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            if (Annotations.IsInstantiated(type))
                return;
            Annotations.MarkInstantiated(type);
            _progress++;
            Tracer.Push(type, false);
            MarkType(type);
            for (var current = type; current != null; current = ResolveTypeDefinition(current.BaseType))
            {
                _instantiatedOrBase.Add(current);
                foreach (var implementation in current.Interfaces)
                    MarkInterfaceImplementation(implementation);
                foreach (var finalizer in current.Methods.Where(m => m.IsFinalizer() && !ShouldSkipMethodRequiredForInstantiatedType(m)))
                    MarkMethod(finalizer);
            }
            DoAdditionalInstantiatedTypeProcessing(type);
            Tracer.Pop();
        }

        void MarkOverrides()
        {
            for (var i = 0; i < _virtuals.Count; i++)
            {
                var @base = _virtuals[i];
                foreach (var information in Annotations.GetOverrides(@base))
                {
                    var @override = information.Override;
                    if (_queued.Contains(@override) || !ShouldMarkOverride(@base, @override))
                        continue;
                    Tracer.Push(@base, false);
                    MarkMethod(@override);
                    Tracer.Pop();
                }
            }
        }

        // Overrides stay on every kept type (bodies of never-instantiated ones can be rewritten later); an interface
        // implementation stays where the type keeps the interface.
        bool ShouldMarkOverride(MethodDefinition @base, MethodDefinition @override)
        {
            var type = @override.DeclaringType;
            if (!Annotations.IsProcessed(type))
                return false;
            if (!@base.DeclaringType.IsInterface || _instantiatedOrBase.Contains(type))
                return true;
            return type.Interfaces.Any(i => Annotations.IsMarked(i) && ResolveTypeDefinition(i.InterfaceType) == @base.DeclaringType);
        }

        void MarkCustomAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;
            foreach (var attribute in provider.CustomAttributes)
            {
                if (!Context.KeepDependencyAttributes && attribute.AttributeType.Name == "PreserveDependencyAttribute")
                    continue;
                if (ShouldMarkCustomAttribute(attribute, provider))
                    MarkCustomAttribute(attribute, provider);
            }
        }

        void MarkCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            Tracer.Push(provider, false);
            MarkCustomAttribute(attribute);
            if (Context.KeepMembersForDebugger && provider is TypeDefinition owner)
                MarkDebuggerMembers(attribute, owner);
            Tracer.Pop();
        }

        // An assembly written as it is keeps all its attributes, so their types must stay.
        bool InAssemblyKeptWhole(ICustomAttributeProvider provider)
        {
            var module = provider is AssemblyDefinition assembly ? assembly.MainModule : provider as ModuleDefinition ?? (provider as MemberReference)?.Module
                ?? ((provider as ParameterDefinition)?.Method as MemberReference)?.Module ?? ((provider as MethodReturnType)?.Method as MemberReference)?.Module;
            return module != null && _entire.Contains(module.Assembly);
        }

        // With KeepUsedAttributeTypesOnly an attribute is kept once its type is used by something else.
        bool IsAttributeTypeUnused(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            var type = attribute.AttributeType;
            if (!Context.KeepUsedAttributeTypesOnly || (type.Namespace == "System" && (type.Name == "ThreadStaticAttribute" || type.Name == "ContextStaticAttribute"))
                || InAssemblyKeptWhole(provider))
                return false;
            var definition = ResolveTypeDefinition(type);
            return definition == null || !Annotations.IsProcessed(definition);
        }

        // The attributes deferred for their unused type are marked once something else uses it.
        void MarkLateAttributes()
        {
            var pending = _lateAttributes.ToArray();
            _lateAttributes.Clear();
            foreach (var entry in pending)
            {
                if (IsAttributeTypeUnused(entry.Key, entry.Value))
                    _lateAttributes.Add(entry);
                else
                    MarkCustomAttribute(entry.Key, entry.Value);
            }
        }

        protected virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            Annotations.Mark(attribute);
            Tracer.Push(attribute);
            MarkMethod(attribute.Constructor);
            var type = MarkType(attribute.AttributeType);
            foreach (var argument in attribute.ConstructorArguments)
                MarkCustomAttributeArgument(argument);
            foreach (var named in attribute.Properties)
            {
                var property = FindInHierarchy(type, t => t.Properties.FirstOrDefault(p => p.Name == named.Name));
                if (property != null)
                {
                    MarkProperty(property);
                    MarkMethodIfNotNull(property.SetMethod);
                }
                MarkCustomAttributeArgument(named.Argument);
            }
            foreach (var named in attribute.Fields)
            {
                var field = FindInHierarchy(type, t => t.Fields.FirstOrDefault(f => f.Name == named.Name));
                if (field != null)
                    MarkField(field);
                MarkCustomAttributeArgument(named.Argument);
            }
            Tracer.Pop();
        }

        void MarkCustomAttributeArgument(CustomAttributeArgument argument)
        {
            MarkType(argument.Type);
            if (argument.Value is TypeReference type)
                MarkType(type);
            else if (argument.Value is CustomAttributeArgument boxed)
                MarkCustomAttributeArgument(boxed);
            else if (argument.Value is CustomAttributeArgument[] array)
            {
                foreach (var element in array)
                    MarkCustomAttributeArgument(element);
            }
        }

        T FindInHierarchy<T>(TypeDefinition type, System.Func<TypeDefinition, T> find) where T : class
        {
            for (; type != null; type = ResolveTypeDefinition(type.BaseType))
            {
                var member = find(type);
                if (member != null)
                    return member;
            }
            return null;
        }

        void MarkSecurityDeclarations(ISecurityDeclarationProvider provider)
        {
            if (!provider.HasSecurityDeclarations)
                return;
            foreach (var attribute in provider.SecurityDeclarations.SelectMany(d => d.SecurityAttributes))
                MarkType(attribute.AttributeType);
        }

        // DebuggerDisplay names members inside {…}; DebuggerTypeProxy names a type the debugger shows instead.
        void MarkDebuggerMembers(CustomAttribute attribute, TypeDefinition type)
        {
            if (attribute.AttributeType.Namespace != "System.Diagnostics" || !attribute.HasConstructorArguments)
                return;
            var argument = attribute.ConstructorArguments[0].Value;
            if (attribute.AttributeType.Name == "DebuggerTypeProxyAttribute" && argument is TypeReference proxy)
            {
                var definition = MarkType(proxy);
                if (definition == null)
                    return;
                foreach (var field in definition.Fields)
                    MarkField(field);
                MarkMethods(definition);
            }
            else if (attribute.AttributeType.Name == "DebuggerDisplayAttribute" && argument is string display)
            {
                foreach (Match match in Regex.Matches(display, @"\{\s*(\w+)"))
                {
                    var name = match.Groups[1].Value;
                    foreach (var field in type.Fields.Where(f => f.Name == name))
                        MarkField(field);
                    foreach (var property in type.Properties.Where(p => p.Name == name))
                    {
                        MarkProperty(property);
                        MarkMethodIfNotNull(property.GetMethod);
                    }
                    foreach (var method in type.Methods.Where(m => m.Name == name && !m.HasParameters))
                        MarkMethod(method);
                }
            }
        }

        protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        protected virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        protected virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        protected virtual void DoAdditionalEventProcessing(EventDefinition @event)
        {
        }

        protected virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        protected virtual void DoAdditionalProcessing()
        {
        }

        protected virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
        }

        protected virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
        }

        // Type.GetType("Ns.Name") with a constant name keeps that type: an assembly name may follow a comma; '+' names a nested
        // type. Without an assembly name the type is looked for in the calling assembly, then in the core library.
        protected virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction)
        {
            var method = (MethodReference)instruction.Operand;
            if (method.Name != "GetType" || method.DeclaringType.FullName != "System.Type" || !method.HasParameters || method.Parameters[0].ParameterType.MetadataType != MetadataType.String)
                return false;
            var load = instruction;
            for (var i = 0; i < method.Parameters.Count; i++)
                load = load?.Previous;
            if (load?.OpCode != OpCodes.Ldstr)
                return false;
            var parts = ((string)load.Operand).Split(new[] { ',' }, 2);
            var name = parts[0].Trim().Replace('+', '/');
            var module = body.Method.Module;
            var type = parts.Length > 1
                ? Resolve(() => Context.Resolve(AssemblyNameReference.Parse(parts[1].Trim())))?.MainModule.GetType(name)
                : module.GetType(name) ?? Resolve(() => Context.Resolve(module.TypeSystem.CoreLibrary))?.MainModule.GetType(name);
            if (type == null)
                return false;
            MarkType(type);
            return true;
        }

        // An attribute whose type nothing else uses waits (KeepUsedAttributeTypesOnly).
        protected virtual bool ShouldMarkCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider)
        {
            if (!IsAttributeTypeUnused(attribute, provider))
                return true;
            _lateAttributes.Add(new KeyValuePair<CustomAttribute, ICustomAttributeProvider>(attribute, provider));
            return false;
        }

        protected virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor)
        {
            return ShouldMarkCustomAttribute(attribute, provider);
        }

        protected virtual bool ShouldParseMethodBody(MethodDefinition method)
        {
            return method.HasBody;
        }

        protected virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition type)
        {
            return false;
        }

        protected virtual bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method)
        {
            return false;
        }

        protected virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        protected virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }
    }
}
