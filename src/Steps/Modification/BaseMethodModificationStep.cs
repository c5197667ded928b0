using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public abstract class BaseMethodModificationStep
    {
        private IModificationPass _pass;
        private MethodModificationContext _methodContext;

        public abstract Feature AssociatedFeature { get; }

        protected UnityLinkContext Context { get; private set; }

        protected IBodyInspector Inspector => _methodContext.Inspector;

        // One instance serves every method in turn
        public PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            Context = context;
            _pass = pass;
            _methodContext = methodContext;
            callbacks.SetCurrentStep(this);
            try
            {
                return Process(methodContext.Method);
            }
            finally
            {
                callbacks.SetCurrentStep(null);
            }
        }

        protected abstract PassResult Process(MethodDefinition method);

        protected BodyEditor Edit()
        {
            return _methodContext.Edit();
        }

        // Asks to come back once the called methods that can still change have been processed
        protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] calls)
        {
            var pending = calls.Select(c => c.Known).Distinct()
                .Where(k => k != method && k.HasBody && _pass.IsLinkableMethod(k) && _pass.CouldBeProcessedFurther(k))
                .ToArray();
            if (pending.Length == 0)
                return false;

            _pass.ReenqueueAfter(method, pending);
            return true;
        }

        // Triggering a static constructor is the only side effect of a call that is tracked
        protected bool AllowedToRemoveCall(KnowableCallInstruction call)
        {
            return !Inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(call);
        }

        // The item can go as a whole (its own instruction is dropped on purpose): self-contained (no dup copy used later),
        // every producer known, the values it pops free of side effects, contiguous and entered only at its start
        protected bool IsRemovable(StackItem item)
        {
            if (item.Unclean || !IsComplete(item) || item.HasLoads && Inspector.SideEffectEvaluator.CouldHaveSideEffects(item.Loads))
                return false;

            var all = item.AllInstructions.ToArray();
            for (var i = 1; i < all.Length; i++)
            {
                if (all[i - 1].Next != all[i] || Inspector.Scan.TargetedBy(all[i]).Any())
                    return false;
            }

            return true;
        }

        private static bool IsComplete(StackItem item)
        {
            return item.HasInstruction && !item.HasExtraInstructions && (!item.HasLoads || item.Loads.All(IsComplete));
        }

        // The local or parameter that a ldloc/stloc/ldarg/starg (or address) form names
        protected static object SlotOf(Instruction ins, MethodBody body)
        {
            return (object)ins.GetVariable(body) ?? ins.GetParameter(body);
        }
    }
}
