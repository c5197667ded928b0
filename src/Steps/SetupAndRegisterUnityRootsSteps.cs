/*
 * Chooses how the configured root assemblies become linker roots based on the context's root
 * strategy, and in every strategy then roots the core assemblies wholesale. Assemblies come from
 * the configured paths and are resolved again on each enumeration: an absolute path resolves as a
 * file and a bare file name resolves as an assembly name. The strategies differ in whether
 * non-core assemblies are rooted whole or set to Link, keeping only their entry points and, for
 * some strategies, MonoBehaviour root steps as roots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Mono.Linker;
using Mono.Linker.Steps;
using Mono.Collections.Generic;
using System.Diagnostics;
using AlreTro.Steps.Rooting;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityRootsSteps : BaseUnityStep
	{
		private readonly NPath[] _unityRootAssemblyPaths;

		public SetupAndRegisterUnityRootsSteps(NPath[] unityRootAssemblyPaths)
		{
			_unityRootAssemblyPaths = unityRootAssemblyPaths;
		}

		protected override void Process()
		{
			// An unknown strategy throws before the core assemblies are processed.
			switch (Context.UnityRootStrategy)
			{
				case UnityRootResolutionStrategy.UltraConservative:
					ProcessForUltraConservative();
					break;
				case UnityRootResolutionStrategy.LessConservative:
					ProcessForLessConservative();
					break;
				case UnityRootResolutionStrategy.RootMonoBehaviours:
					ProcessForMonoBehaviours();
					break;
				case UnityRootResolutionStrategy.TypesInScenes:
					ProcessForTypesInScenes();
					break;
				default:
					throw new ArgumentException($"Unhandled strategy : {Context.UnityRootStrategy}");
			}

			ProcessClassLibraryAssemblies();
		}

		private IEnumerable<AssemblyDefinition> GetCoreAssemblies()
		{
			return GetAssemblies().Where(a => AssemblyUtils.IsCore(a));
		}

		private IEnumerable<AssemblyDefinition> GetNonCoreAssemblies()
		{
			return GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));
		}

		/// <summary>
		/// A null path array yields no assemblies, so no assembly-based steps are added.
		/// </summary>
		private IEnumerable<AssemblyDefinition> GetAssemblies()
		{
			if (_unityRootAssemblyPaths != null)
			{
				foreach (var unityRootAssemblyPath in _unityRootAssemblyPaths)
				{
					// The iterator is lazy, so each of GetCoreAssemblies and GetNonCoreAssemblies
					// resolves every path again.
					yield return ResolvePath(unityRootAssemblyPath);
				}
			}
		}

		private void ProcessClassLibraryAssemblies()
		{
			foreach (var assembly in GetCoreAssemblies())
			{
				Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(assembly));
			}
		}

		private void ProcessForUltraConservative()
		{
			// UltraConservative roots each non-core assembly whole, in steps placed before
			// references are loaded.
			Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveMonoBehaviourItselfStep());

			foreach (var assembly in GetNonCoreAssemblies())
			{
				Context.Pipeline.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(assembly));
			}

			Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveFromAllUserMonoBehaviours());
		}

		private void ProcessForLessConservative()
		{
			Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveMonoBehaviourItselfStep());

			foreach (var assembly in GetNonCoreAssemblies())
			{
				// Set to Link so the assembly keeps only what is reached from its roots, starting
				// with its entry point.
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
			}

			Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveFromAllUserMonoBehaviours());
		}

		private void ProcessForMonoBehaviours()
		{
			Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveMonoBehaviourItselfStep());

			foreach (var assembly in GetNonCoreAssemblies())
			{
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
				// Unlike LessConservative, each assembly gets its own MonoBehaviour root step
				// rather than one shared step for all user assemblies.
				Context.Pipeline.AddRootMarkingStepAfterLoadReferences(new ResolveFromMonoBehaviours(assembly));
			}
		}

		/// <summary>
		/// TypesInScenes adds no root steps; only entry points are marked.
		/// </summary>
		private void ProcessForTypesInScenes()
		{
			foreach (var assembly in GetNonCoreAssemblies())
			{
				Context.SetAction(assembly, AssemblyAction.Link);
				MarkEntryPointIfPresent(assembly);
			}
		}

		/// <summary>
		/// Both the declaring type and the method are marked, and the method's action is set to
		/// ForceParse.
		/// </summary>
		private void MarkEntryPointIfPresent(AssemblyDefinition assembly)
		{
			var entryPoint = assembly.EntryPoint;
			if (entryPoint == null)
				return;

			Annotations.Mark(entryPoint.DeclaringType);
			Annotations.Mark(entryPoint);
			Annotations.SetAction(entryPoint, MethodAction.ForceParse);
		}

		/// <summary>
		/// For example, "Game.dll" is relative with depth 1 and resolves by the name "Game", while
		/// a relative "Sub/Game.dll" throws.
		/// </summary>
		private AssemblyDefinition ResolvePath(NPath assemblyPath)
		{
			if (!assemblyPath.IsRelative)
				return Context.Resolve(assemblyPath.ToString());

			if (assemblyPath.Depth == 1)
				return Context.Resolve(new AssemblyNameReference(assemblyPath.FileNameWithoutExtension, null));

			throw new NotImplementedException($"Resolving a relative path has not been implemented : {assemblyPath}");
		}

	}
}
