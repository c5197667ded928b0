using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    // Decides conditional branches whose operands are constants
    public class BranchEvaluator
    {
        private readonly IBodyInspector _inspector;

        public BranchEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public IEnumerable<BranchEvaluationResult> EvaluateForwardConditionalBranches()
        {
            var instructions = _inspector.Body.Instructions;
            var index = new Dictionary<Instruction, int>();
            for (var i = 0; i < instructions.Count; i++)
                index[instructions[i]] = i;

            var results = new List<BranchEvaluationResult>();
            foreach (var ins in instructions)
            {
                if (ins.OpCode.FlowControl != FlowControl.Cond_Branch)
                    continue;
                var branch = new BranchInstruction(ins);
                if (branch.AllPaths.All(p => p.Next != null && index[p.Next] > index[ins]))
                    results.Add(Evaluate(branch));
            }

            return results;
        }

        private BranchEvaluationResult Evaluate(BranchInstruction branch)
        {
            var root = _inspector.StackEvaluator.EvaluateUndecorated(branch.Instruction);
            var item = new BranchStackItem(_inspector, branch, root);
            BranchPath path = null;
            if (!root.Unclean && root.Loads.All(l => l.HasInstruction) && !_inspector.SideEffectEvaluator.CouldHaveSideEffects(root.Loads))
                path = Decide(branch, item);

            // an edge shared with another path cannot be told apart from it
            if (path != null && branch.AllPaths.Count(p => p.Next == path.Next) > 1)
                path = null;
            return new BranchEvaluationResult(_inspector.Body, branch, item, path);
        }

        private static BranchPath Decide(BranchInstruction branch, BranchStackItem item)
        {
            var code = branch.Instruction.OpCode.Code;
            var paths = branch.AllPaths;
            var fallThrough = paths[paths.Count - 1];
            if (item.Loads.Count == 1)
            {
                var value = item.Inspections.Ld1ForCompare.Item;
                long number;
                if (value == null)
                    return null;
                if (value.TryGetOperandAsInt(out var i))
                    number = i;
                else if (value.TryGetOperandAsLong(out var l))
                    number = l;
                else if (value.OpCode.Code == Code.Ldnull || value.OpCode.Code == Code.Ldstr)
                    number = value.OpCode.Code == Code.Ldstr ? 1 : 0;
                else
                    return null;

                if (code == Code.Switch)
                    return number >= 0 && number < paths.Count - 1 ? paths[(int)number] : fallThrough;
                return (code == Code.Brtrue || code == Code.Brtrue_S) == (number != 0) ? paths[0] : fallThrough;
            }

            var a = item.Inspections.Ld1ForCompare.Item;
            var b = item.Inspections.Ld2ForCompare.Item;
            if (a == null || b == null || !a.IsLdcIntAny() || !b.IsLdcIntAny())
                return null;

            bool? taken;
            switch (code)
            {
                case Code.Beq: case Code.Beq_S: taken = LdcComparison.EvaluateEquals(a, b); break;
                case Code.Bne_Un: case Code.Bne_Un_S: taken = !LdcComparison.EvaluateEquals(a, b); break;
                case Code.Bgt: case Code.Bgt_S: taken = LdcComparison.EvaluateGreaterThan(a, b); break;
                case Code.Blt: case Code.Blt_S: taken = LdcComparison.EvaluateLessThan(a, b); break;
                case Code.Bge: case Code.Bge_S: taken = !LdcComparison.EvaluateLessThan(a, b); break;
                case Code.Ble: case Code.Ble_S: taken = !LdcComparison.EvaluateGreaterThan(a, b); break;
                case Code.Bgt_Un: case Code.Bgt_Un_S: taken = LdcComparison.EvaluateGreaterThanUnsigned(a, b); break;
                case Code.Blt_Un: case Code.Blt_Un_S: taken = LdcComparison.EvaluateLessThanUnsigned(a, b); break;
                case Code.Bge_Un: case Code.Bge_Un_S: taken = !LdcComparison.EvaluateLessThanUnsigned(a, b); break;
                case Code.Ble_Un: case Code.Ble_Un_S: taken = !LdcComparison.EvaluateGreaterThanUnsigned(a, b); break;
                default: taken = null; break;
            }

            return taken == null ? null : taken.Value ? paths[0] : fallThrough;
        }
    }
}
