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

		private readonly LinkedList<MethodModificationContext> _reprocessing = new LinkedList<MethodModificationContext>();

		private readonly Dictionary<MethodDefinition, HashSet<MethodDefinition>> _waitingOnDependenciesTable = new Dictionary<MethodDefinition, HashSet<MethodDefinition>>();

		private readonly HashSet<MethodDefinition> _flaggedAsRecursive = new HashSet<MethodDefinition>();

		private readonly HashSet<MethodDefinition> _completed = new HashSet<MethodDefinition>();

		private readonly List<MethodModificationContext> _modifiableMethods = new List<MethodModificationContext>();

		private readonly Dictionary<MethodDefinition, MethodModificationContext> _contextLookup = new Dictionary<MethodDefinition, MethodModificationContext>();

		public ModificationStep(ModificationPipeline pipeline)
			: base()
		{
			_pipeline = pipeline;
		}

		protected override void Process()
		{
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Setup"))
			{
				_modificationAnnotations = new PreInitializedModificationAnnotations(Context);
				SetupModifiableMethods();
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Initialize"))
			{
				_modificationAnnotations.Initialize();
				List<Feature> features = _pipeline.Features.ToList();
				Parallel.ForEach(_modifiableMethods, methodContext => methodContext.Initialize(features));
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: First Pass"))
			{
				foreach (MethodModificationContext item in _modifiableMethods)
				{
					ProcessMethodWithChecks(item);
				}
			}
			using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Reprocessing"))
			{
				ProcessEntireQueue();
			}
		}

		private void SetupModifiableMethods()
		{
			foreach (AssemblyDefinition assembly in Context.GetAssemblies())
			{
				if (IsLinkable(assembly))
				{
					foreach (TypeDefinition item in assembly.AllDefinedTypes())
					{
						foreach (MethodDefinition method in item.Methods)
						{
							if (method.HasBody && IsLinkableMethod(method))
							{
								MethodModificationContext methodModificationContext = new MethodModificationContext(Context, method, _modificationAnnotations);
								_modifiableMethods.Add(methodModificationContext);
								_contextLookup.Add(method, methodModificationContext);
							}
						}
					}
				}
			}
		}

		private void ProcessEntireQueue()
		{
			while (_reprocessing.Count > 0)
			{
				LinkedListNode<MethodModificationContext> first = _reprocessing.First;
				_reprocessing.RemoveFirst();
				ProcessMethodWithChecks(first.Value, reprocessing: true);
			}
		}

		protected void ProcessMethodWithChecks(MethodModificationContext method, bool reprocessing = false)
		{
			if (!_completed.Contains(method.Method))
			{
				ProcessMethod(method, reprocessing);
			}
		}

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

		protected void ProcessMethod(MethodModificationContext method, bool reprocessing)
		{
			try
			{
				HashSet<MethodDefinition> value;
				if (reprocessing && _waitingOnDependenciesTable.TryGetValue(method.Method, out value))
				{
					value.Clear();
				}
				PassResult result = _pipeline.Apply(Context, this, method, method);
				switch (result)
				{
				case PassResult.Modified:
					Enqueue(method);
					break;
				case PassResult.NoneAvailable:
					_completed.Add(method.Method);
					break;
				case PassResult.WaitingOnDependencies:
					using (Unity.MiniProfiling.MiniProfiler.Section("Modification: Waiting on Recursive"))
					{
						if (reprocessing && IsMethodWaitingOnDependenciesRecursive(method.Method))
						{
							_flaggedAsRecursive.Add(method.Method);
						}
					}
					EnqueueDependencies(method);
					break;
				default:
					throw new System.ArgumentException($"Unhandled outcome {result}");
				}
			}
			catch (NonFatalNotImplementedEditException ex)
			{
				Context.LogMessage($"{"NonFatalNotImplementedEditException"} processing : `{method}`");
				Context.LogMessage(ex.ToString());
				Context.LogMessage(ex.StackTrace);
				_completed.Add(method.Method);
			}
			catch (BadEditException ex2)
			{
				Context.LogMessage(MessageImportance.High, $"{"BadEditException"} processing : `{method}`");
				Context.LogMessage(MessageImportance.High, ex2.ToString());
				Context.LogMessage(MessageImportance.High, ex2.StackTrace);
			}
			catch (AbortedEditException ex3)
			{
				Context.LogMessage($"{"AbortedEditException"} processing : `{method}`");
				Context.LogMessage(ex3.ToString());
				Context.LogMessage(ex3.StackTrace);
				if (LinkerOptions.SkipModificationExceptions)
				{
					_completed.Add(method.Method);
					return;
				}
				throw;
			}
			catch (Exception ex4)
			{
				Context.LogMessage(MessageImportance.High, $"Exception processing : `{method}`");
				Context.LogMessage(MessageImportance.High, ex4.ToString());
				Context.LogMessage(MessageImportance.High, ex4.StackTrace);
				throw;
			}
		}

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
				MethodDefinition methodDefinition = queue.Dequeue();
				if (_waitingOnDependenciesTable.TryGetValue(methodDefinition, out var value))
				{
					if (value.Contains(current))
					{
						return true;
					}
					foreach (MethodDefinition item in value.Where((MethodDefinition d) => !alreadyChecked.Contains(d)))
					{
						queue.Enqueue(item);
					}
				}
				alreadyChecked.Add(methodDefinition);
			}
			return false;
		}

		private void Enqueue(MethodModificationContext method)
		{
			_reprocessing.AddLast(method);
		}

		private void EnqueueFront(IEnumerable<MethodDefinition> collection)
		{
			foreach (MethodDefinition item in collection)
			{
				_reprocessing.AddFirst(_contextLookup[item]);
			}
		}

		private void EnqueueDependencies(MethodModificationContext completed)
		{
			if (_waitingOnDependenciesTable.TryGetValue(completed.Method, out var value) && value.Count > 0)
			{
				Enqueue(completed);
				EnqueueFront(value.Where(CouldBeProcessedFurther));
			}
		}

		public void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies)
		{
			if (!_waitingOnDependenciesTable.TryGetValue(method, out HashSet<MethodDefinition> value))
			{
				value = new HashSet<MethodDefinition>();
				_waitingOnDependenciesTable[method] = value;
			}
			foreach (MethodDefinition dependency in dependencies)
			{
				value.Add(dependency);
			}
		}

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
