/*
 * Tests inheritance between Cecil type references by walking base types and collecting interfaces.
 * DerivesFrom climbs the chain through GetBaseType and compares each level exactly against the
 * candidate, and optionally compares all of that level's interfaces too. GetBaseType unwraps
 * modifier, pinned and sentinel wrappers and maps arrays to System.Array. Otherwise it resolves
 * the definition's base type through a TypeResolver built for the reference.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.ILPreProcessor;

namespace AlreTro
{
	public static class TypeReferenceExtensions
	{
		public static bool DerivesFrom(this TypeReference type, TypeReference potentialBaseType, bool checkInterfaces = true)
		{
			// A type counts as deriving from itself, because the first comparison uses the
			// starting type; the loop ends when GetBaseType returns null.
			for (; type != null; type = type.GetBaseType())
			{
				if (TypeReferenceEqualityComparer.AreEqual(type, potentialBaseType, TypeComparisonMode.Exact))
					return true;

				// The interface set includes interfaces inherited through other interfaces, so one
				// check per level covers everything that level implements.
				if (checkInterfaces)
				{
					foreach (var @interface in type.GetInterfaces())
					{
						if (TypeReferenceEqualityComparer.AreEqual(@interface, potentialBaseType, TypeComparisonMode.Exact))
							return true;
					}
				}
			}

			return false;
		}

		public static TypeReference GetBaseType(this TypeReference typeReference)
		{
			switch (typeReference)
			{
				// Arrays are matched before the other TypeSpecification cases, which would
				// otherwise catch them.
				case TypeSpecification _ when typeReference.IsArray:
					// For some reason, we can't use Resolve to find the base type for arrays
					var coreLibrary = typeReference.ResolveCoreLibrary();
					// Falls back to System.Object when the core library module defines no
					// System.Array.
					return coreLibrary.MainModule.GetType("System.Array") ?? coreLibrary.MainModule.GetType("System.Object");

				// These yield no base type, which ends DerivesFrom's walk.
				case TypeSpecification _ when typeReference.IsGenericParameter || typeReference.IsByReference || typeReference.IsPointer:
					return null;

				// A wrapper's base is the base of the type it wraps; recursion peels nested
				// wrappers one layer at a time.
				case SentinelType sentinelType:
					return sentinelType.ElementType.GetBaseType();

				case PinnedType pinnedType:
					return pinnedType.ElementType.GetBaseType();

				case RequiredModifierType requiredModifierType:
					return requiredModifierType.ElementType.GetBaseType();

				case OptionalModifierType optionalModifierType:
					return optionalModifierType.ElementType.GetBaseType();
				
				default:
					return TypeResolver.For(typeReference).Resolve(typeReference.Resolve().BaseType);
			}
		}

		private static ReadOnlyCollection<TypeReference> GetInterfaces(this TypeReference type)
		{
			// Deduplicates with TypeReferenceEqualityComparer, so an interface reached along two
			// paths is stored and explored once.
			var interfaces = new HashSet<TypeReference>(new TypeReferenceEqualityComparer());

			AddInterfacesRecursive(type, interfaces);

			return interfaces.ToList().AsReadOnly();
		}

		private static void AddInterfacesRecursive(TypeReference type, HashSet<TypeReference> interfaces)
		{
			// Arrays contribute no interfaces here.
			if (type.IsArray) return;
			var resolver = TypeResolver.For(type);
			foreach (var @interface in type.Resolve().Interfaces)
			{
				var resolved = resolver.Resolve(@interface.InterfaceType);
				// Recursing only on newly added interfaces gathers inherited ones without walking
				// a shared interface twice.
				if (interfaces.Add(resolved))
				{
					AddInterfacesRecursive(resolved, interfaces);
				}
			}
		}
	}
}
