using System;
using System.Linq;
using Mono.Linker;
using Mono.Linker.Steps;
using AlreTro.Steps.Rooting;
using AlreTro.Steps.Resolution;
using AlreTro.Steps;
using Unity.MiniProfiling;

namespace AlreTro
{
    // This extends the Mono.Linker.Pipeline with extended AddStep capabilities
    // Currently this is a succeptable point for conflicting forward-merges from
    // the mono-project.  Changes should be kept to a bare minumum.  Move
    // logic into other steps where possible/simple.
    public class UnityPipeline : Pipeline
    {
        private IStep _currentStep;

        protected override void ProcessStep(LinkContext context, IStep step)
        {
            using (MiniProfiler.Section($"Step : {step}"))
            {
                _currentStep = step;
                try
                {
                    base.ProcessStep(context, step);
                }
                finally
                {
                    _currentStep = null;
                }
            }
        }

        // This method is used by steps that manage dependency discovery
        public void AddResolutionStep(IStep step)
        {
            IStep anchorStep;
            if (_currentStep != null && _currentStep.GetType() == typeof(WindowsRuntimeSupportStep))
            {
                anchorStep = FindStep<LoadReferencesStep>();
                if (anchorStep == null)
                {
                    throw new InvalidOperationException($"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
                }
                AddStepBefore(anchorStep, step);
            }
            else
            {
                anchorStep = FindStep<WindowsRuntimeSupportStep>();
                if (anchorStep == null)
                {
                    throw new InvalidOperationException($"Cannot add a resolution phase step after the resolution phase has completed.  Attempted to add step `{step.GetType()}`");
                }
                AddStepBefore(anchorStep, step);
            }
        }

        public void AddDescriptorResolutionStep(IStep step)
        {
            if (_currentStep == null || _currentStep.GetType() != typeof(ResolveFromDescriptorsStep))
            {
                throw new InvalidOperationException("This method can only be used by the `ResolveFromDescriptorsStep` step");
            }
            AddStepAfter(_currentStep, step);
        }

        private IStep FindStep<T>() where T : IStep
        {
            foreach (T step in GetSteps().OfType<T>())
            {
                if (step.GetType() != typeof(T))
                    continue;
                return step;
            }
            return null;
        }

        // This method is used by MarkSteps that find and mark
        // things to preserve
        public void AddRootMarkingStepAfterLoadReferences(IStep step)
        {
            AddStepBefore(typeof(ResolveFromPreserveAttribute), step);
        }

        // This method is used by non-mark steps that find and mark
        // things to preserve
        public void AddRootMarkingStepBeforeLoadReferences(IStep step)
        {
            AddStepBefore(typeof(WindowsRuntimeSupportStep), step);
        }

        public void AddAnnotationStep(IStep step)
        {
            AddStepBefore(typeof(TypeMapStep), step);
        }

        public void AddStepBeforeMarking(IStep step)
        {
            AddStepBefore(typeof(UnityMarkStep), step);
        }

        public void AddStepBeforeOutput(IStep step)
        {
            AddStepBefore(typeof(OutputStep), step);
        }
    }
}
