using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    // This extends Mono.Linker.UnintializedContextFactory to add UnityAnnotationStore and UnityTracer classes
    // overriding the parent (inside Mono).
    internal class UnityUnintializedContextFactory : UnintializedContextFactory
    {
        public override AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            // The cast requires a UnityLinkContext; any other LinkContext throws
            // InvalidCastException here instead of building a store.
            return new UnityAnnotationStore((UnityLinkContext) context);
        }

        public override Tracer CreateTracer(LinkContext context)
        {
            return new UnityTracer(context);
        }
    }
}
