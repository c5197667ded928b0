using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    // Folds ceq/cgt/clt on two known integer constants into ldc.i4.1 or ldc.i4.0
    public class ConstantCompareReductionStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ConstantCompareReduction;

        protected override PassResult Process(MethodDefinition method)
        {
            foreach (var compare in method.Body.Instructions.ToArray())
            {
                var code = compare.OpCode.Code;
                if (code != Code.Ceq && code != Code.Cgt && code != Code.Cgt_Un && code != Code.Clt && code != Code.Clt_Un)
                    continue;

                var item = Inspector.StackEvaluator.Evaluate(compare);
                if (item == null || item.Loads.Count != 2 || !IsRemovable(item))
                    continue;

                var ld1 = ConstantOf(item.Loads[0]);
                var ld2 = ConstantOf(item.Loads[1]);
                if (ld1 == null || ld2 == null)
                    continue;
                var result = Evaluate(code, ld1, ld2);

                using (var editor = Edit())
                {
                    editor.ReduceRange(item.AllInstructions.First(), compare, result ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0);
                    return editor.Apply();
                }
            }

            return PassResult.NoneAvailable;
        }

        // Looks through a load of a local to the constant stored in it, and through dup to its original
        private static Instruction ConstantOf(StackItem item)
        {
            if (item.HasInstruction && !item.Item.IsLoadConstant() && item is LoadStackItem load)
                item = load.Inspections.BestKnownStackItem ?? item;
            if (item is DupStackItem dup)
                item = dup.Details.Original;
            return item != null && item.HasInstruction && item.Item.IsLdcIntAny() ? item.Item : null;
        }

        private static bool Evaluate(Code code, Instruction ld1, Instruction ld2)
        {
            switch (code)
            {
                case Code.Ceq:
                    return LdcComparison.EvaluateEquals(ld1, ld2);
                case Code.Cgt:
                    return LdcComparison.EvaluateGreaterThan(ld1, ld2);
                case Code.Clt:
                    return LdcComparison.EvaluateLessThan(ld1, ld2);
                case Code.Cgt_Un:
                    return LdcComparison.EvaluateGreaterThanUnsigned(ld1, ld2);
                default:
                    return LdcComparison.EvaluateLessThanUnsigned(ld1, ld2);
            }
        }
    }
}
