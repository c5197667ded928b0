/*
 * Runs an ordered list of per-method modification steps over one method. Each round calls every
 * step whose feature is enabled for the method, in the order the steps were appended. Rounds
 * repeat until one makes no modification. A WaitingOnDependencies result stops everything at once
 * and is returned, and Apply records the final result with the tracker.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	public class ModificationPipeline
	{
		private List<BaseMethodModificationStep> _steps = new List<BaseMethodModificationStep>();
		
		public void AppendStep(BaseMethodModificationStep step)
		{
			_steps.Add(step);
		}

		/// <summary>
		/// Yields one entry per step, so a feature shared by two steps appears twice.
		/// </summary>
		public IEnumerable<Feature> Features => _steps.Select(s => s.AssociatedFeature);

		public PassResult Apply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			var result = RealApply(context, pass, methodContext, callbacks);
			
			context.ModificationTracker.RecordMethodProcessed(methodContext.Method, result);

			return result;
		}
		
		public PassResult RealApply(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			// If any round modified the method, the result is Modified; otherwise it is
			// NoneAvailable. Rounds of Modified, Modified, then NoneAvailable return Modified,
			// while a first round of NoneAvailable returns NoneAvailable.
			PassResult lastProcessResult = PassResult.NoneAvailable;
			PassResult processResult = PassResult.Modified;
			// continue processing until pass produces no modification (so multiple passes aren't required to find multiple modifications)
			while (processResult == PassResult.Modified)
			{
				processResult = Process(context, pass, methodContext, callbacks);
				if (processResult == PassResult.Modified)
				{
					lastProcessResult = PassResult.Modified;
				}
				else if (processResult == PassResult.WaitingOnDependencies)
				{
					return PassResult.WaitingOnDependencies;
				}
			}
			return lastProcessResult;
		}

		private PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			PassResult lastProcessResult = PassResult.NoneAvailable;
			foreach (var step in _steps)
			{
				// IsEnabled throws unless methodContext.Initialize has already run.
				if (methodContext.IsEnabled(step.AssociatedFeature))
				{
					var processResult = step.Process(context, pass, methodContext, callbacks);
					if (processResult == PassResult.Modified)
					{
						lastProcessResult = PassResult.Modified;
					}
					else if (processResult == PassResult.WaitingOnDependencies)
					{
						return PassResult.WaitingOnDependencies;
					}
				}
			}
			return lastProcessResult;
		}
	}
}
