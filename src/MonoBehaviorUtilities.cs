/*
 * Tests whether a type is, or inherits from, named UnityEngine types, and locates MonoBehaviour
 * among the linked assemblies. IsOrDerivesFrom and DerivesFrom call each other, resolving one base
 * type per step. The walk stops at a name match in the UnityEngine namespace, at a type with no
 * base, or with an exception at an unresolvable base.
 */
using System;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
	static class MonoBehaviorUtilities
	{
		public const string UnityObjectName = "Object";
		public const string MonoBehaviourName = "MonoBehaviour";
		public const string ScriptableObjectName = "ScriptableObject";

		const string UnityEngineNamespace = "UnityEngine";

		public static bool IsUnityObject(UnityLinkContext context, TypeDefinition type)
		{
			return IsOrDerivesFrom(context, type, UnityObjectName);
		}

		public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
		{
			// MonoBehaviour itself counts, but ScriptableObject itself does not; only types
			// deriving from it do.
			return IsOrDerivesFrom(context, type, MonoBehaviourName) || DerivesFrom(context, type, ScriptableObjectName);
		}

		private static bool IsOrDerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
		{
			// Matches on name and namespace only, not on the defining assembly.
			if (possibleBaseNames.Contains(type.Name) && type.Namespace == UnityEngineNamespace)
				return true;

			return DerivesFrom(context, type, possibleBaseNames);
		}

		private static bool DerivesFrom(UnityLinkContext context, TypeDefinition type, params string[] possibleBaseNames)
		{
			if (type.BaseType == null)
				return false;

			if (possibleBaseNames.Contains(type.BaseType.Name) && type.BaseType.Namespace == UnityEngineNamespace)
				return true;

			var baseTypeDef = type.BaseType.Resolve();
			// An unresolvable base ends the walk with an exception rather than a false result; the
			// exception's message is logged as it is built.
			if (baseTypeDef == null)
				throw new StrippingResolutionBaseTypeException(type.BaseType, type, context);

			return IsOrDerivesFrom(context, baseTypeDef, possibleBaseNames);
		}

		public static TypeDefinition FindMonoBehaviour(UnityLinkContext context)
		{
			// Only each main module's top-level types are searched; the first assembly holding
			// UnityEngine.MonoBehaviour wins, and null means none does.
			foreach (var assembly in context.GetAssemblies())
			{
				var monoBehaviour = assembly.MainModule.Types.FirstOrDefault(
					t => t.Namespace == UnityEngineNamespace && t.Name == MonoBehaviourName);
				if (monoBehaviour != null)
					return monoBehaviour;
			}

			return null;
		}
	}
}
