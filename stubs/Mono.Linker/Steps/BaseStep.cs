// Stands in for Mono.Linker.Steps.BaseStep: a pipeline step with the context at hand.
namespace Mono.Linker.Steps
{
    public abstract class BaseStep : IStep
    {
        public LinkContext Context { get; private set; }

        public AnnotationStore Annotations => Context.Annotations;

        public Tracer Tracer => Context.Tracer;

        public void Process(LinkContext context)
        {
            Context = context;
            Process();
        }

        protected virtual void Process()
        {
        }
    }
}
