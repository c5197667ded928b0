/*
 * Extends the linker's annotation store with per-item stub actions, overridable Windows Runtime
 * interfaces, serialized types and engine stripping annotations. It also exposes the base store's
 * marked items, assembly and method actions, type preserves and override methods as read-only
 * views. Setting a stub action for an item that already has one keeps whichever of the two changes
 * the least.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro
{
	public class UnityAnnotationStore : Mono.Linker.AnnotationStore
	{
		/// <summary>
		/// Items missing from this map read as StubAction.None through GetStubAction.
		/// </summary>
		private readonly Dictionary<IMetadataTokenProvider, StubAction> stubActions = new Dictionary<IMetadataTokenProvider, StubAction>();
		private readonly HashSet<TypeDefinition> overridableWindowsRuntimeInterfaces = new HashSet<TypeDefinition>();
		private readonly HashSet<TypeDefinition> serializedTypes = new HashSet<TypeDefinition>();

		internal AlreTro.EngineStripping.EngineStrippingAnnotations EngineStripping { get; private set; }

		public UnityAnnotationStore(UnityLinkContext context) : base(context)
		{
			// Built once per store from the same link context.
			EngineStripping = new AlreTro.EngineStripping.EngineStrippingAnnotations(context);
		}

		public Unity.IL2CPP.Common.ReadOnlyHashSet<IMetadataTokenProvider> Marked { get { return marked.AsReadOnly(); } }
		public ReadOnlyDictionary<AssemblyDefinition, Mono.Linker.AssemblyAction> AssemblyActions { get { return assembly_actions.AsReadOnly(); } }
		public ReadOnlyDictionary<MethodDefinition, Mono.Linker.MethodAction> MethodActions { get { return method_actions.AsReadOnly(); } }
		public ReadOnlyDictionary<TypeDefinition, Mono.Linker.TypePreserve> TypePreserves { get { return preserved_types.AsReadOnly(); } }

		public ICollection<MethodDefinition> MethodsWithOverrideInformation { get { return override_methods.Keys; } }

		public void SetStubbed(IMetadataTokenProvider provider, StubAction action)
		{
			if (stubActions.TryGetValue(provider, out StubAction oldAction))
			{
				// Repeat calls can only weaken the stored action; for example, IfNotUsed followed
				// by None leaves None, and None followed by anything leaves None.
				stubActions[provider] = ChooseStubActionWhichChangesTheLeast(action, oldAction);
				return;
			}
			stubActions.Add(provider, action);
		}

		public StubAction GetStubAction(IMetadataTokenProvider provider)
		{
			if (!stubActions.TryGetValue(provider, out StubAction action))
				return StubAction.None;
			return action;
		}

		/// <summary>
		/// Enumerates the map directly, so it includes entries whose merged action is None.
		/// </summary>
		public IEnumerable<KeyValuePair<IMetadataTokenProvider, StubAction>> StubbedTokens { get { return stubActions; } }

		/// <summary>
		/// Ranks None first, then IfNotUsed: equal inputs return that value, None on either side
		/// wins, then IfNotUsed. Any other pair of differing actions throws.
		/// </summary>
		public static StubAction ChooseStubActionWhichChangesTheLeast(StubAction leftAction, StubAction rightAction)
		{
			if (leftAction == rightAction)
				return leftAction;

			if (leftAction == StubAction.None)
				return leftAction;

			if (rightAction == StubAction.None)
				return rightAction;

			if (leftAction == StubAction.IfNotUsed)
				return leftAction;

			if (rightAction == StubAction.IfNotUsed)
				return rightAction;

			throw new ArgumentException($"Unhandled value cominbation of {leftAction} and {rightAction}");
		}

		/// <summary>
		/// Both sets ignore duplicate additions, so adding a type twice has no effect.
		/// </summary>
		public void AddOverridableWindowsRuntimeInterface(TypeDefinition type)
		{
			overridableWindowsRuntimeInterfaces.Add(type);
		}

		public bool IsOverridableWindowsRuntimeInterface(TypeDefinition type)
		{
			return overridableWindowsRuntimeInterfaces.Contains(type);
		}

		public bool IsSerialized(TypeDefinition type)
		{
			return serializedTypes.Contains(type);
		}

		public void AddSerializedType(TypeDefinition type)
		{
			serializedTypes.Add(type);
		}
	}
}
