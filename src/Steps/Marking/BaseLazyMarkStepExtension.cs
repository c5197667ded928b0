/*
 * Defers mark requests instead of performing them. Each Mark* override queues the object together
 * with the base class's forwarding method, and DoAdditionalProcessing runs the queue in first-in,
 * first-out order once the subclass's ShouldProcessQueue reports true. Subclasses that need a mark
 * to happen at once go through Immediate, which reaches the same callbacks without the queue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseLazyMarkStepExtension : BaseMarkStepExtension
    {
        /// <summary>
        /// Pairs one object with the action that marks it, so entries for different object types
        /// can share one queue; the debugger display shows the pending object.
        /// </summary>
        [DebuggerDisplay("{_objectToMark}")]
        private class LazyMarkAction<TObject> : ILazyMarkAction
        {
            private readonly TObject _objectToMark;
            public readonly Action<TObject> _markAction;

            public LazyMarkAction(TObject objectToMark, Action<TObject> markAction)
            {
                this._objectToMark = objectToMark;
                this._markAction = markAction;
            }

            public void Invoke() => _markAction.Invoke(_objectToMark);
        }

        private interface ILazyMarkAction
        {
            void Invoke();
        }

        private IMarkStepCallbacks _callbacks;
        /// <summary>
        /// Pending marks, run in the order they were requested.
        /// </summary>
        private readonly Queue<ILazyMarkAction> _lazyMarkActions = new Queue<ILazyMarkAction>();

        protected BaseLazyMarkStepExtension(IMarkStepCallbacks callbacks) : base(callbacks)
        {
            _callbacks = callbacks;
        }

        /// <summary>
        /// Gives subclasses the callbacks directly, so calls made through it mark at once rather
        /// than being queued.
        /// </summary>
        protected IMarkStepCallbacks Immediate => _callbacks;

        public override void DoAdditionalProcessing()
        {
            if (_lazyMarkActions.Count == 0)
                return;

            // When the subclass is not ready, pending entries stay queued for a later call rather
            // than being dropped.
            if (!ShouldProcessQueue)
                return;

            // Count is checked on every pass, so an entry enqueued while the queue is draining
            // also runs here, and the method returns only with an empty queue.
            while (_lazyMarkActions.Count > 0)
                _lazyMarkActions.Dequeue().Invoke();
        }

        protected override void MarkCustomAttribute(CustomAttribute attribute)
        {
            // As a method group, base.MarkCustomAttribute binds to the base implementation without
            // virtual dispatch. The queued action therefore forwards to the callbacks later
            // instead of re-entering this override and enqueueing again; the same holds for every
            // override below.
            Enqueue(attribute, base.MarkCustomAttribute);
        }

        protected override void MarkMethod(MethodReference method)
        {
            Enqueue(method, base.MarkMethod);
        }

        protected override void MarkMethods(TypeDefinition type)
        {
            Enqueue(type, base.MarkMethods);
        }

        protected override void MarkEvent(EventDefinition @event)
        {
            Enqueue(@event, base.MarkEvent);
        }

        protected override void MarkType(TypeReference type)
        {
            Enqueue(type, base.MarkType);
        }

        protected override void MarkDefaultConstructor(TypeDefinition type)
        {
            Enqueue(type, base.MarkDefaultConstructor);
        }

        protected override void MarkInterfaceImplementation(InterfaceImplementation interfaceImplementation)
        {
            Enqueue(interfaceImplementation, base.MarkInterfaceImplementation);
        }

        protected override void MarkField(FieldReference reference)
        {
            Enqueue(reference, base.MarkField);
        }

        protected override void MarkMethodIfNotNull(MethodReference method)
        {
            Enqueue(method, base.MarkMethodIfNotNull);
        }

        protected override void MarkMethodBody(MethodBody body)
        {
            Enqueue(body, base.MarkMethodBody);
        }

        protected override void MarkProperty(PropertyDefinition prop)
        {
            Enqueue(prop, base.MarkProperty);
        }

        protected override void MarkRequirementsForInstantiatedTypes(TypeDefinition type)
        {
            Enqueue(type, base.MarkRequirementsForInstantiatedTypes);
        }

        protected override void MarkIndirectlyCalledMethod(MethodDefinition method)
        {
            Enqueue(method, base.MarkIndirectlyCalledMethod);
        }

        private void Enqueue(CustomAttribute objectToMark, Action<CustomAttribute> markAction)
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<CustomAttribute>(objectToMark, markAction));
        }

        /// <summary>
        /// Lets subclasses queue their own deferred work alongside the deferred marks, in the same
        /// order.
        /// </summary>
        protected void Enqueue<TObject>(TObject objectToMark, Action<TObject> markAction)
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<TObject>(objectToMark, markAction));
        }

        protected abstract bool ShouldProcessQueue { get; }
    }
}
