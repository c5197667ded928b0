/*
 * Adds a Start overload that takes the dependency output path, and a disposable scope that pushes
 * an object on creation and pops it on disposal, so a using block keeps each Push matched by a
 * Pop.
 */
using System;
using Mono.Linker;
using NiceIO;

namespace AlreTro
{
    // This extends the Mono.Linker.Tracer to allow a Scoped/AndRelease operation on PushScoped/Release
    public class UnityTracer : Tracer
    {
        public UnityTracer(LinkContext context) : base(context)
        {
        }

        public void Start(NPath outputPath)
        {
            // Must be set before Start, so the base tracer writes to this path.
            DependenciesFileName = outputPath.ToString();
            Start();
        }

        public IDisposable PushScoped(object o)
        {
            // Push happens inside the returned object's constructor, so the object is already on
            // the tracer's stack when this returns.
            return new AnnotationsDependency(this, o);
        }

        private class AnnotationsDependency : IDisposable
        {
            private readonly Tracer _tracer;

            public AnnotationsDependency(Tracer tracer, object dep)
            {
                _tracer = tracer;
                tracer.Push(dep, true);
            }

            public void Dispose()
            {
                // Each call pops one entry from the tracer this scope was created with.
                _tracer.Pop();
            }
        }
    }
}
