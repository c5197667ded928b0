using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification
{
    // Finds the calls whose executed method is certain
    public class CallEvaluator : IContainModificationCaches
    {
        private readonly IBodyInspector _inspector;
        private readonly Dictionary<Instruction, KnowableCallInstruction> _cache = new Dictionary<Instruction, KnowableCallInstruction>();

        public CallEvaluator(IBodyInspector inspector, UnityLinkContext context)
        {
            _inspector = inspector;
        }

        // null when the call is not knowable
        public KnowableCallInstruction Evaluate(Instruction ins)
        {
            if (!_cache.TryGetValue(ins, out var known))
                _cache[ins] = known = Compute(ins);
            return known;
        }

        // call and callvirt; newobj is left out, its value cannot simply go away
        public IEnumerable<KnowableCallInstruction> AllKnowableCalls()
        {
            return _inspector.Body.Instructions.Where(i => i.IsCallAny()).Select(Evaluate).Where(k => k != null).ToArray();
        }

        public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods()
        {
            return AllKnowableCalls().Where(k => k.Known != _inspector.Body.Method && k.Known.HasBody && !k.Known.EmptyBody());
        }

        private KnowableCallInstruction Compute(Instruction ins)
        {
            if (!ins.CallsAMethod() || !(ins.Operand is MethodReference method))
                return null;

            var resolved = method.Resolve();
            if (resolved == null)
                return null;

            var known = ins.OpCode.Code == Code.Callvirt ? Devirtualize(ins, resolved) : resolved;
            return known == null ? null : new KnowableCallInstruction(new CallInstruction(ins, method, resolved), known);
        }

        private MethodDefinition Devirtualize(Instruction ins, MethodDefinition resolved)
        {
            if (!resolved.IsVirtual || resolved.IsFinal || resolved.DeclaringType.IsSealed)
                return resolved;

            // the receiver's exact type, when it is a value type: `constrained. T` or `box T`
            TypeReference exactType = null;
            if (ins.Previous?.OpCode.Code == Code.Constrained)
                exactType = (TypeReference)ins.Previous.Operand;
            else
            {
                var receiver = _inspector.StackEvaluator.Evaluate(ins).Loads[0];
                if (receiver.HasInstruction && receiver.Item.OpCode.Code == Code.Box)
                    exactType = (TypeReference)receiver.Item.Operand;
            }

            var exact = exactType?.Resolve();
            if (exact != null && exact.IsValueType)
            {
                var implementation = FindImplementation(exact, resolved);
                return implementation != null && !implementation.IsAbstract ? implementation : null;
            }

            var overrides = _inspector.ModificationAnnotations.GetOverridesRecursive(resolved);
            return !resolved.IsAbstract && (overrides == null || overrides.Count == 0) ? resolved : null;
        }

        // the method that runs for a virtual call of method on a value type (whose bases are ValueType/Enum and Object)
        private static MethodDefinition FindImplementation(TypeDefinition type, MethodDefinition method)
        {
            for (; type != null; type = type.BaseType?.Resolve())
            {
                var found = type.Methods.FirstOrDefault(m => m == method || m.HasOverrides && m.Overrides.Any(o => o.Resolve() == method))
                            ?? type.Methods.FirstOrDefault(m => m.IsVirtual && m.Name == method.Name && MethodReferenceComparer.AreSignaturesEqual(m, method));
                if (found != null)
                    return found;
            }

            return null;
        }

        void IContainModificationCaches.InitializeInvariantCaches()
        {
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
            _cache.Clear();
        }
    }
}
