/*
 * Supplies the hooks that a mark step calls on an extension, plus mark helpers for subclasses.
 * Every hook here does nothing by default, and every bool hook with an out value returns false and
 * sets the value to false, so a subclass overrides only what it needs. The Mark* helpers and
 * ResolveTypeDefinition forward to the callbacks object given at construction, and Context,
 * Annotations and Tracer are also read through it. The Mark* helpers are virtual, so a subclass
 * such as the lazy extension can intercept them, which also changes what MarkTypeAndMembers does.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    /**
	 * Base class for mark step extension.
	 */
    public abstract class BaseMarkStepExtension
    {
        /// <summary>
        /// Source of the link context and of every mark operation the helpers perform.
        /// </summary>
        private readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks)
        {
            _callbacks = callbacks;
        }

        protected UnityLinkContext Context
        {
            get { return _callbacks.Context; }
        }

        /// <summary>
        /// Annotations and Tracer are both read through Context on each access, so they follow
        /// whatever the callbacks report at that moment.
        /// </summary>
        protected UnityAnnotationStore Annotations
        {
            get { return Context.Annotations; }
        }

        protected UnityTracer Tracer
        {
            get { return Context.Tracer; }
        }

        public virtual void Initialize()
        {
        }

        // Use this to do any pre-processing of assemblies.
        public virtual void InitializeAssembly(AssemblyDefinition assembly)
        {
        }

        // Adds special processing of methods as they are marked.
        public virtual void ProcessMethod(MethodDefinition method)
        {
        }

        // Do additional mark processing for a type.
        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        // Do additional per-method mark processing.
        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        // Do additional per-field mark processing.
        public virtual void DoAdditionalFieldProcessing(FieldDefinition field)
        {
        }

        // Do additional per-property mark processing.
        public virtual void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
        }

        // Do additional per-event mark processing.
        public virtual void DoAdditionalEventProcessing(EventDefinition evt)
        {
        }

        // Do additional mark processing for instantiated types
        public virtual void DoAdditionalInstantiatedTypeProcessing(TypeDefinition type)
        {
        }

        // Do additional mark processing that is dependent on previous processing (other components have been serviced)
        public virtual void DoAdditionalProcessing()
        {
        }

        // Do additional processing of method bodies.
        public virtual void DoAdditionalMethodBodyProcessing(MethodBody body)
        {
        }

        public virtual void MarkThingsUsedViaReflection(MethodBody body)
        {
        }

        public virtual bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Receives the attribute's resolved constructor as well as the attribute and its provider;
        /// the default ignores all three.
        /// </summary>
        public virtual bool ShouldMarkTopLevelCustomAttribute(CustomAttribute attribute, ICustomAttributeProvider provider, MethodDefinition resolvedConstructor, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ProcessReflectionDependency(MethodBody body, Instruction instruction, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool ShouldParseMethodBody(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        public virtual bool AlwaysMarkTypeAsInstantiated(TypeDefinition td, out bool value)
        {
            value = false;
            return false;
        }

        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        public virtual bool ShouldSkipMethodRequiredForInstantiatedType(MethodDefinition method, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>
        /// Each Mark* helper below forwards straight to the matching callback. They are virtual, so
        /// a subclass override also takes effect when this class calls them itself.
        /// </summary>
        protected virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            this._callbacks.MarkCustomAttribute(attribute);
        }

        protected virtual void MarkMethod(MethodReference method)
        {
            this._callbacks.MarkMethod(method);
        }

        protected virtual void MarkType(TypeReference type)
        {
            this._callbacks.MarkType(type);
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            this._callbacks.MarkMethods(type);
        }

        protected virtual void MarkField(FieldReference reference)
        {
            this._callbacks.MarkField(reference);
        }

        protected virtual void MarkEvent(EventDefinition @event)
        {
            this._callbacks.MarkEvent(@event);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            this._callbacks.MarkDefaultConstructor(type);
        }

        protected virtual void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation)
        {
            this._callbacks.MarkInterfaceImplementation(interfaceImplementation);
        }

        protected virtual void MarkProperty(PropertyDefinition prop)
        {
            this._callbacks.MarkProperty(prop);
        }

        protected virtual void MarkMethodIfNotNull(MethodReference method)
        {
            this._callbacks.MarkMethodIfNotNull(method);
        }

        protected virtual void MarkMethodBody(MethodBody body)
        {
            this._callbacks.MarkMethodBody(body);
        }

        protected virtual void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            this._callbacks.MarkRequirementsForInstantiatedTypes(type);
        }

        /// <summary>
        /// Resolution is left to the callbacks and is not virtual, so the lazy extension never
        /// queues it.
        /// </summary>
        protected TypeDefinition ResolveTypeDefinition(TypeReference type) => this._callbacks.ResolveTypeDefinition(type);

        /// <summary>
        /// Shorthand for MarkTypeAndMembers with all four member kinds turned on.
        /// </summary>
        protected void MarkTypeAndAllMembers(TypeDefinition type)
        {
            MarkTypeAndMembers(
                type,
                fields: true,
                methods: true,
                properties: true,
                events: true);
        }

        protected virtual void MarkIndirectlyCalledMethod(MethodDefinition method)
        {
            this._callbacks.MarkIndirectlyCalledMethod(method);
        }

        /// <summary>
        /// Marks the type, then each member of the kinds switched on, in the order fields, methods,
        /// properties, events. With every flag at its default, only the type itself is marked.
        /// </summary>
        protected void MarkTypeAndMembers(
            TypeDefinition type,
            bool fields    = false,
            bool methods    = false,
            bool properties   = false,
            bool events     = false)
        {
            // This calls the virtual MarkType, so in a subclass that queues marks, every call in
            // this method only adds to the queue.
            MarkType(type);

            if (fields)
            {
                foreach (var field in type.Fields)
                {
                    MarkField(field);
                }
            }

            if (methods)
            {
                foreach (var method in type.Methods)
                {
                    MarkMethod(method);
                }
            }

            if (properties)
            {
                // A property's getter and setter are marked along with it. Accessors also belong
                // to type.Methods, so when methods is also true, each accessor is passed to
                // MarkMethod twice.
                foreach (var property in type.Properties)
                {
                    MarkProperty(property);
                    if (property.GetMethod != null)
                        MarkMethod(property.GetMethod);
                    if (property.SetMethod != null)
                        MarkMethod(property.SetMethod);
                }
            }

            if (events)
            {
                foreach (var evt in type.Events)
                {
                    MarkEvent(evt);
                }
            }
        }
    }
}
