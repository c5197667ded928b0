using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    // A branch to the very next instruction does nothing: it goes, with its operands when they can go too, else they are popped
    public class CleanupEmptyBranchesStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupEmptyBranches;

        protected override PassResult Process(MethodDefinition method)
        {
            var branches = method.Body.Instructions
                .Where(i => i.Operand is Instruction target && target == i.Next && i.OpCode.Code != Code.Leave && i.OpCode.Code != Code.Leave_S)
                .ToArray();

            if (branches.Length == 0)
                return PassResult.NoneAvailable;

            using (var editor = Edit())
            {
                foreach (var branch in branches)
                {
                    if (branch.OpCode.FlowControl == FlowControl.Branch)
                    {
                        editor.Remove(branch, branch.Next);
                        continue;
                    }

                    var item = Inspector.StackEvaluator.Evaluate(branch);
                    if (item != null && IsRemovable(item))
                        editor.RemoveInstructionCollection(item.AllInstructions, branch.Next);
                    else
                        editor.Replace(branch, Enumerable.Repeat(OpCodes.Pop, branch.OpCode.StackBehaviourPop == StackBehaviour.Popi ? 1 : 2).ToArray());
                }

                return editor.Apply();
            }
        }
    }
}
