/*
 * Resolves the UnityEngine assembly when it can be found and inserts engine steps into the linker
 * pipeline according to context flags. Unless engine module support is disabled, an initialization
 * step goes after LoadReferencesStep and is followed by a resolve step chosen by whether engine
 * module stripping is enabled. The UnityEngine resolve step runs right after this step only when
 * UnityEngine is included and was resolved.
 */
using Mono.Cecil;
using Mono.Collections.Generic;
using Mono.Linker.Steps;
using NiceIO;
using AlreTro.Steps.Rooting;

namespace AlreTro.Steps
{
	public class SetupAndRegisterUnityEngineSteps : BaseUnityStep
	{
		protected override void Process()
		{
			// A failed resolution leaves this null; InitializeEngineStrippingStep still receives
			// it, but ResolveUnityEngine is then skipped.
			AssemblyDefinition coreModule = null;
			try
			{
				coreModule = Context.Resolve(new AssemblyNameReference("UnityEngine", null));
			}
			catch (AssemblyResolutionException)
			{
			}
			if(!Context.DisableEngineModuleSupport)
			{
				Context.Pipeline.AddStepAfter(typeof(LoadReferencesStep), new InitializeEngineStrippingStep(coreModule));
				if (Context.EnableEngineModuleStripping)
				{
					// This depends on InitializeEngineStrippingStep having been inserted just
					// above, since it is the anchor for the new step.
					Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingEnabledStep());
					Context.Pipeline.AddAnnotationStep(new EngineStrippingAnnotationStep());
				}
				else
				{
					Context.Pipeline.AddStepAfter(typeof(InitializeEngineStrippingStep), new ResolveForEngineModuleStrippingDisabledStep());
				}
			}
			if(Context.IncludeUnityEngine && coreModule != null)
			{
				Context.Pipeline.AddStepAfter(typeof(SetupAndRegisterUnityEngineSteps), new ResolveUnityEngine(coreModule));
			}
		}
	}
}
