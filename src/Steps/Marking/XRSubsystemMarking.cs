/*
 * Marks the default constructor of each type that implements an interface named ISubsystem or
 * ISubsystemDescriptor in the UnityEngine or UnityEngine.Experimental namespace, either directly
 * or through any base class. Each matching type is handled only once.
 */
using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public class XRSubsystemMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// Holds only matching types, so a type that does not match is checked again on every call.
        /// </summary>
        private readonly HashSet<TypeDefinition> _processed = new HashSet<TypeDefinition>();

        public XRSubsystemMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            if (_processed.Contains(type))
                return;
            if (!ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type))
                return;
            _processed.Add(type);

            MarkDefaultConstructor(type);
        }

        private static bool ImplementsOrInheritsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            // The walk up the base chain stops with false at a type without a base, or when a base
            // fails to resolve and null is passed in.
            if (type?.BaseType == null)
                return false;

            // Interfaces on the type itself are checked before recursing into its resolved base
            // type.
            if (ImplementsISubsystemOrISubsystemDescriptor(type))
                return true;

            return ImplementsOrInheritsISubsystemOrISubsystemDescriptor(type.BaseType.Resolve());
        }

        private static bool ImplementsISubsystemOrISubsystemDescriptor(TypeDefinition type)
        {
            if (!type.HasInterfaces)
                return false;

            foreach (var i in type.Interfaces)
            {
                var interfaceType = i.InterfaceType;

                // Interfaces are matched by namespace and name alone, without resolving them or
                // checking their assembly.
                if (interfaceType.Namespace != "UnityEngine" && interfaceType.Namespace != "UnityEngine.Experimental")
                    continue;

                switch (interfaceType.Name)
                {
                    case "ISubsystem":
                    case "ISubsystemDescriptor":
                        return true;
                }
            }

            return false;
        }
    }
}
