using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class RemoveNonReturningEmptyCallsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.EmptyNonReturningMethodRemoval;

        protected override PassResult Process(MethodDefinition method)
        {
            KnowableCallInstruction[] calls = Inspector.CallEvaluator.AllKnowableCalls()
                .Where(c => c.Known != method && IsPotentialCandidate(method, c.Known)).ToArray();

            if (calls.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, calls))
                return PassResult.WaitingOnDependencies;

            KnowableCallInstruction[] knowables =
                calls.Where(c => c.Known.EmptyBody() && AllowedToRemoveCall(c)).ToArray();
            
            using (var editor = Edit())
            {
                foreach (var knowable in knowables)
                {
                    CallStackItem evaluateForCall = Inspector.StackEvaluator.EvaluateForCall(knowable);

                    if (evaluateForCall == null) continue;
                    if (evaluateForCall.Inspections.LoadInstructionOtherThanFirstIsTargeted) continue;
                    if (evaluateForCall.Inspections.AnyParameterCouldHaveSideEffects) continue;
                    if (evaluateForCall.Inspections.ThisCouldHaveSideEffects) continue;
                    if (evaluateForCall.Details.AnyParameterDoesNotHaveInstruction) continue;
                    if (evaluateForCall.Details.ThisHasNoInstruction) continue;

                    editor.RemoveInstructionCollection(evaluateForCall.AllInstructions, null);
                    return editor.Apply();
                }
            }

            return PassResult.NoneAvailable;
        }

        private static bool IsPotentialCandidate(MethodDefinition caller, MethodDefinition candidate)
        {
            if (IsBlackListed(caller, candidate)) return false;
            return candidate.ReturnType.IsVoid();
        }

        private static bool IsBlackListed(MethodDefinition caller, MethodDefinition calle)
        {
            if (caller.Name == ".ctor" && calle.Name == ".ctor") return true;
            return false;
        }
    }
}
