using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    // A store to a local or parameter that nothing reads anymore goes, with its value when that can go too, else it becomes a pop
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupStrandedUnusedStores;

        protected override PassResult Process(MethodDefinition method)
        {
            var body = method.Body;
            var read = new HashSet<object>(body.Instructions
                .Where(i => i.OpCode.Name.StartsWith("ldloc") || i.OpCode.Name.StartsWith("ldarg"))
                .Select(i => SlotOf(i, body)));

            // A pinned local keeps its object in place while it holds it, even when it is never read
            var stores = body.Instructions
                .Where(i => (i.OpCode.Name.StartsWith("stloc") || i.OpCode.Name.StartsWith("starg")) && !read.Contains(SlotOf(i, body)))
                .Where(i => !(SlotOf(i, body) is VariableDefinition v && v.IsPinned)).ToArray();

            if (stores.Length == 0)
                return PassResult.NoneAvailable;

            using (var editor = Edit())
            {
                foreach (var store in stores)
                {
                    var item = Inspector.StackEvaluator.Evaluate(store);
                    if (item != null && IsRemovable(item))
                        editor.RemoveInstructionCollection(item.AllInstructions);
                    else if (store.Previous?.OpCode.Code == Code.Dup && !Inspector.Scan.TargetedBy(store).Any())
                        editor.RemoveInstructionCollection(new[] {store.Previous, store}); // x = y = value
                    else
                        editor.Replace(store, OpCodes.Pop);
                }

                return editor.Apply();
            }
        }
    }
}
