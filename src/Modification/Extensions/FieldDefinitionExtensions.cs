/*
 * Decides whether code in a caller method may reach a field, using C#-style access rules.
 */
using Mono.Cecil;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.Extensions;
using Debug = System.Diagnostics.Debug;

namespace AlreTro.Modification.Extensions
{
	public static class FieldDefinitionExtensions
	{
		public static bool IsVisibleTo(this FieldDefinition field, MethodDefinition caller)
		{
			// Returns false only when every route fails; e.g. a private field read from an
			// unrelated type fails each clause.
			if (!field.IsPublic
			    && caller.DeclaringType != field.DeclaringType
			    && !caller.DeclaringType.IsNestedTypeUnder(field.DeclaringType)
			    && (!field.IsProtected() || !caller.DeclaringType.DerivesFrom(field.DeclaringType, false))
			    && (!field.IsInternal() || field.DeclaringType.Module != caller.DeclaringType.Module))
				return false;
			return true;
		}

		public static bool IsProtected(this FieldDefinition field)
		{
			return field.Attributes.HasFlag(FieldAttributes.Family);
		}

		public static bool IsInternal(this FieldDefinition field)
		{
			// Protected-internal fields count as internal, so any caller in the same module sees
			// them.
			return field.IsAssembly || field.IsFamilyOrAssembly;
		}
	}
}
