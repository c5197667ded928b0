using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    public class CleanupUnusedLocalsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupUnusedLocals;

        protected override PassResult Process(MethodDefinition method)
        {
            var body = method.Body;
            var used = new HashSet<object>(body.Instructions.Select(i => SlotOf(i, body)));
            var unused = body.Variables.Where(v => !used.Contains(v)).ToArray();

            if (unused.Length == 0)
                return PassResult.NoneAvailable;

            using (var editor = Edit())
            {
                foreach (var variable in unused)
                    editor.Remove(variable);

                return editor.Apply();
            }
        }
    }
}
