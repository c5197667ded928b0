// Stands in for Mono.Linker's Pipeline: the ordered steps of a link run, which may change while it runs.
using System;
using System.Collections.Generic;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        public void AddStepBefore(IStep target, IStep step)
        {
            _steps.Insert(EnsureFound(_steps.IndexOf(target), target), step);
        }

        public void AddStepBefore(Type target, IStep step)
        {
            _steps.Insert(EnsureFound(_steps.FindIndex(target.IsInstanceOfType), target), step);
        }

        public void AddStepAfter(IStep target, IStep step)
        {
            _steps.Insert(EnsureFound(_steps.IndexOf(target), target) + 1, step);
        }

        public void AddStepAfter(Type target, IStep step)
        {
            _steps.Insert(EnsureFound(_steps.FindIndex(target.IsInstanceOfType), target) + 1, step);
        }

        public void RemoveStep(Type type)
        {
            _steps.RemoveAll(type.IsInstanceOfType);
        }

        public IStep[] GetSteps()
        {
            return _steps.ToArray();
        }

        // The running step stays first in the list until it is done, so steps can be added around it.
        public void Process(LinkContext context)
        {
            while (_steps.Count > 0)
            {
                var step = _steps[0];
                ProcessStep(context, step);
                _steps.Remove(step);
            }
        }

        protected virtual void ProcessStep(LinkContext context, IStep step)
        {
            step.Process(context);
        }

        static int EnsureFound(int index, object target)
        {
            if (index < 0)
                throw new InvalidOperationException($"The step {target} is not in the pipeline");
            return index;
        }
    }
}
