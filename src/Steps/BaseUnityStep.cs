using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    // The base of the project's own steps: Mono.Linker's BaseStep with the context, annotations and tracer typed as the Unity ones.
    public abstract class BaseUnityStep : BaseStep
    {
        protected BaseUnityStep()
        {
        }

        public new UnityLinkContext Context => (UnityLinkContext)base.Context;

        public new UnityAnnotationStore Annotations => Context.Annotations;

        public UnityTracer Tracer => Context.Tracer;
    }
}
