/*
 * Declares marking operations that callers can invoke, together with the UnityLinkContext, to mark
 * types, members, attributes, interface implementations and method bodies. It also routes
 * unresolved type and method references to handlers and resolves a type reference to its
 * definition.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker.Steps;

namespace AlreTro.Steps.Marking
{
	public interface IMarkStepCallbacks
	{
		UnityLinkContext Context { get; }
		void MarkCustomAttribute(CustomAttribute attribute);
		void MarkMethod(MethodReference method);
		void MarkType(TypeReference type);
		void MarkMethods(TypeDefinition type);
		void MarkField(FieldReference reference);
		void MarkProperty(PropertyDefinition prop);
		void MarkEvent(EventDefinition @event);
		void MarkDefaultConstructor(TypeDefinition type);

		void MarkInterfaceImplementation(
			InterfaceImplementation interfaceImplementation);

		void MarkMethodIfNotNull(MethodReference method);
		void MarkMethodBody(MethodBody body);
		void MarkRequirementsForInstantiatedTypes(TypeDefinition type);

		void HandleUnresolvedType(TypeReference reference);
		void HandleUnresolvedMethod(MethodReference reference);

		TypeDefinition ResolveTypeDefinition(TypeReference type);
		void MarkIndirectlyCalledMethod(MethodDefinition method);
	}
}
