/*
 * Collects every method body that may be modified in linkable assemblies, then runs a modification
 * pipeline over them until nothing more comes back. Setup builds one context per method and a
 * lookup from method to context. Initialization runs each context's setup in parallel against one
 * snapshot of the pipeline's features, and the first pass applies the pipeline once to each method
 * in collection order. Methods reporting a change go to the back of a reprocessing list, while a
 * method waiting on others goes to the back with its unfinished dependencies pushed to the front.
 * Dependency sets recorded through ReenqueueAfter, plus the completed and recursive sets, decide
 * what is still worth reprocessing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP.Common;
using AlreTro.Modification;
using Unity.MiniProfiling;

namespace AlreTro.Steps
{
	public class ModificationStep : BaseUnityStep, IModificationPass
	{
		private readonly ModificationPipeline _pipeline;

		private PreInitializedModificationAnnotations _modificationAnnotations;

		/// <summary>
		/// Work list for the reprocessing phase. It is a linked list so dependencies can be pushed
		/// to the front while changed or waiting methods go to the back.
		/// </summary>
		private readonly LinkedList<MethodModificationContext> _reprocessing = new LinkedList<MethodModificationContext>();

		/// <summary>
		/// Maps a method to the methods it is waiting on. ReenqueueAfter fills it, and
		/// ProcessMethod empties a method's set before reprocessing that method.
		/// </summary>
		private readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable = new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();

		/// <summary>
		/// Methods found to wait, directly or through others, on themselves.
		/// CouldBeProcessedFurther excludes them, so a cycle is not pushed to the front again and
		/// again.
		/// </summary>
		private readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();

		/// <summary>
		/// Methods with nothing more to apply, or whose processing ended in a skipped exception.
		/// ProcessMethodWithChecks ignores them.
		/// </summary>
		private readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();

		private readonly List<MethodModificationContext> _modifiableMethods = new List<MethodModificationContext>();

		/// <summary>
		/// EnqueueFront turns dependency methods back into contexts through this map's indexer, so
		/// every dependency it receives must be a method collected in SetupModifiableMethods.
		/// </summary>
		private readonly Dictionary<MethodDefinition, MethodModificationContext> _contextLookup = new Dictionary<MethodDefinition, MethodModificationContext>();

		public ModificationStep(ModificationPipeline pipeline)
		{
			_pipeline = pipeline;
		}

		protected override void Process()
		{
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Setup"))
			{
				_modificationAnnotations = new PreInitializedModificationAnnotations(Context);
				// Annotations are created before the contexts because each context constructor
				// receives them.
				SetupModifiableMethods();
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Initialize"))
			{
				_modificationAnnotations.Initialize();
				// The features are copied to a list once, so every parallel Initialize call gets
				// the same list.
				List<Feature> features = _pipeline.Features.ToList();
				Parallel.ForEach(_modifiableMethods, methodContext => methodContext.Initialize(features));
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: First Pass"))
			{
				// Results here may add to _reprocessing, but that list is drained only after this
				// loop finishes.
				foreach (MethodModificationContext methodContext in _modifiableMethods)
				{
					ProcessMethodWithChecks(methodContext);
				}
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Reprocessing"))
			{
				ProcessEntireQueue();
			}
		}

		private void SetupModifiableMethods()
		{
			// Assemblies are filtered first, then each method with a body is checked again through
			// IsLinkableMethod.
			foreach (AssemblyDefinition assembly in Context.GetAssemblies())
			{
				if (IsLinkable(assembly))
				{
					foreach (TypeDefinition type in assembly.AllDefinedTypes())
					{
						foreach (MethodDefinition method in type.Methods)
						{
							if (method.HasBody && IsLinkableMethod(method))
							{
								MethodModificationContext methodModificationContext = new MethodModificationContext(Context, method, _modificationAnnotations);
								_modifiableMethods.Add(methodModificationContext);
								// Dictionary.Add throws if the same method definition is seen
								// twice.
								_contextLookup.Add(method, methodModificationContext);
							}
						}
					}
				}
			}
		}

		private void ProcessEntireQueue()
		{
			// The loop ends only when no call adds work again, so a method keeps coming back for
			// as long as the pipeline reports Modified for it.
			while (_reprocessing.Count > 0)
			{
				// The node is taken and removed before processing, because processing may itself
				// add to either end of the list.
				LinkedListNode<MethodModificationContext> first = _reprocessing.First;
				_reprocessing.RemoveFirst();
				ProcessMethodWithChecks(first.Value, reprocessing: true);
			}
		}

		protected void ProcessMethodWithChecks(MethodModificationContext methodContext, bool reprocessing = false)
		{
			// The completed check happens when the method comes out of the queue, because one
			// method can be queued several times, once at the back for itself and again at the
			// front by a dependent.
			if (!_completed.Contains(methodContext.Method))
			{
				ProcessMethod(methodContext, reprocessing);
			}
		}

		/// <summary>
		/// Matches by simple name and otherwise walks up the base types through Resolve. For
		/// example, an attribute deriving from PreserveBodyAttribute matches on the second call,
		/// while an unresolvable type or a chain that ends without a match gives false.
		/// </summary>
		public static bool IsPreserveBodyAttribute(TypeReference attributeType)
		{
			if (attributeType.Name == "PreserveBodyAttribute")
			{
				return true;
			}
			TypeDefinition typeDefinition = attributeType.Resolve();
			if (typeDefinition == null)
			{
				return false;
			}
			TypeReference baseType = typeDefinition.BaseType;
			if (baseType == null)
			{
				return false;
			}
			return IsPreserveBodyAttribute(baseType);
		}

		protected void ProcessMethod(MethodModificationContext methodContext, bool reprocessing)
		{
			try
			{
				// The old set is emptied but stays in the table, so after Apply it holds only the
				// dependencies reported during this run.
				if (reprocessing && _waitingOnDependenciesTable.TryGetValue(methodContext.Method, out var dependencies))
				{
					dependencies.Clear();
				}
				PassResult result = _pipeline.Apply(Context, this, methodContext, methodContext);
				switch (result)
				{
				case PassResult.Modified:
					Enqueue(methodContext);
					break;
				case PassResult.NoneAvailable:
					// Only NoneAvailable completes a method normally; Modified keeps it cycling.
					_completed.Add(methodContext.Method);
					break;
				case PassResult.WaitingOnDependencies:
					using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Waiting on Recursive"))
					{
						// Cycles are checked only during reprocessing. A flagged method is still
						// enqueued for itself below, but it is no longer pushed to the front as
						// another method's dependency.
						if (reprocessing && IsMethodWaitingOnDependenciesRecursive(methodContext.Method))
						{
							_flaggedAsRecursive.Add(methodContext.Method);
						}
					}
					EnqueueDependencies(methodContext);
					break;
				default:
					// Any other PassResult value stops the step with an exception.
					throw new System.ArgumentException($"Unhandled outcome {result}");
				}
			}
			catch (NonFatalNotImplementedEditException ex)
			{
				// A non-fatal edit failure is logged and the method is marked complete, so it is
				// never retried.
				Context.LogMessage($"{nameof(NonFatalNotImplementedEditException)} processing : `{methodContext}`");
				Context.LogMessage(ex.ToString());
				Context.LogMessage(ex.StackTrace);
				_completed.Add(methodContext.Method);
			}
			catch (BadEditException ex)
			{
				// A bad edit is logged loudly but neither completed nor re-enqueued, so it runs
				// again only if a dependent pushes it to the front.
				Context.LogMessage(MessageImportance.High, $"{nameof(BadEditException)} processing : `{methodContext}`");
				Context.LogMessage(MessageImportance.High, ex.ToString());
				Context.LogMessage(MessageImportance.High, ex.StackTrace);
			}
			catch (AbortedEditException ex)
			{
				Context.LogMessage($"{nameof(AbortedEditException)} processing : `{methodContext}`");
				Context.LogMessage(ex.ToString());
				Context.LogMessage(ex.StackTrace);
				// With SkipModificationExceptions set, an aborted edit completes the method;
				// otherwise the exception ends the whole step.
				if (LinkerOptions.SkipModificationExceptions)
				{
					_completed.Add(methodContext.Method);
					return;
				}
				throw;
			}
			catch (Exception ex)
			{
				// Unexpected exceptions are logged at high importance and rethrown.
				Context.LogMessage(MessageImportance.High, $"Exception processing : `{methodContext}`");
				Context.LogMessage(MessageImportance.High, ex.ToString());
				Context.LogMessage(MessageImportance.High, ex.StackTrace);
				throw;
			}
		}

		/// <summary>
		/// Breadth-first search through the waiting table starting at current; it returns true once
		/// any reachable method's set contains current. Example: A waits on B and B waits on A, so
		/// A's set {B} lacks A and B is queued; B's set {A} contains A, giving true. Current must
		/// have an entry, or the method throws.
		/// </summary>
		private bool IsMethodWaitingOnDependenciesRecursive(MethodDefinition current)
		{
			if (!_waitingOnDependenciesTable.ContainsKey(current))
			{
				throw new System.ArgumentException($"No dependenies found for `{current}` which claims to be waiting on dependencies");
			}
			Queue<MethodDefinition> queue = new Queue<MethodDefinition>();
			HashSet<MethodDefinition> alreadyChecked = new HashSet<MethodDefinition>();
			queue.Enqueue(current);
			while (queue.Count > 0)
			{
				MethodDefinition candidate = queue.Dequeue();
				if (_waitingOnDependenciesTable.TryGetValue(candidate, out var dependencies))
				{
					if (dependencies.Contains(current))
					{
						return true;
					}
					// Methods already visited are not queued again, so the search ends even in
					// cycles that do not pass through current.
					foreach (MethodDefinition dependency in dependencies.Where((MethodDefinition d) => !alreadyChecked.Contains(d)))
					{
						queue.Enqueue(dependency);
					}
				}
				alreadyChecked.Add(candidate);
			}
			return false;
		}

		private void Enqueue(MethodModificationContext methodContext)
		{
			_reprocessing.AddLast(methodContext);
		}

		/// <summary>
		/// Each item goes to the head in turn, so the collection comes out in reverse order at the
		/// front of the queue.
		/// </summary>
		private void EnqueueFront(IEnumerable<MethodDefinition> collection)
		{
			foreach (MethodDefinition method in collection)
			{
				_reprocessing.AddFirst(_contextLookup[method]);
			}
		}

		private void EnqueueDependencies(MethodModificationContext methodContext)
		{
			// With no recorded or only empty dependencies, the waiting method is neither
			// re-enqueued nor completed and leaves the queue.
			if (_waitingOnDependenciesTable.TryGetValue(methodContext.Method, out var dependencies) && dependencies.Count > 0)
			{
				// The method goes to the back and its unfinished dependencies to the front, so the
				// dependencies run before it is tried again.
				Enqueue(methodContext);
				EnqueueFront(dependencies.Where(CouldBeProcessedFurther));
			}
		}

		/// <summary>
		/// Adds to the method's dependency set, creating the set on first use; a dependency
		/// reported twice is stored once.
		/// </summary>
		public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
		{
			if (!_waitingOnDependenciesTable.TryGetValue(method, out HashSet<MethodDefinition> waitingOn))
			{
				waitingOn = new HashSet<MethodDefinition>();
				_waitingOnDependenciesTable[method] = waitingOn;
			}
			foreach (MethodDefinition dependency in dependencies)
			{
				waitingOn.Add(dependency);
			}
		}

		/// <summary>
		/// True only for methods that are neither completed nor flagged as recursive.
		/// </summary>
		public bool CouldBeProcessedFurther(MethodDefinition method)
		{
			if (!_completed.Contains(method))
			{
				return !_flaggedAsRecursive.Contains(method);
			}
			return false;
		}

		public bool IsLinkableMethod(MethodDefinition method)
		{
			// A method qualifies only if its assembly allows body modification, it has no
			// attribute matching IsPreserveBodyAttribute, and some feature is enabled for it.
			if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, method.Module.Assembly))
			{
				return false;
			}
			if (method.CustomAttributes.Any((CustomAttribute ca) => IsPreserveBodyAttribute(ca.AttributeType)))
			{
				return false;
			}
			if (!Context.Features.AnyEnabledFor(method))
			{
				return false;
			}
			return true;
		}

		public bool IsLinkable(AssemblyDefinition assembly)
		{
			if (!AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, assembly))
			{
				return false;
			}
			if (!Context.Features.AnyEnabledFor(assembly))
			{
				return false;
			}
			return true;
		}
	}
}
