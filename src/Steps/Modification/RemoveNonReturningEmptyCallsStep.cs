/*
 * Removes calls to void methods whose bodies are empty, one call per Process invocation.
 * Candidates are knowable call targets other than the method itself, excluding a constructor
 * calling a constructor. If EnqueueUnprocessedCalls reports true, the pass waits on dependencies.
 * Otherwise the first empty, removable call whose receiver and argument loads pass the stack
 * checks is deleted together with those loads.
 */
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

            KnowableCallInstruction[] emptyCalls =
                calls.Where(c => c.Known.EmptyBody() && AllowedToRemoveCall(c)).ToArray();
            
            using (var editor = Edit())
            {
                foreach (var call in emptyCalls)
                {
                    // A call is skipped unless the stack evaluation gives the receiver and every
                    // argument its own instruction, none of them could have side effects, and no
                    // branch targets any of its loads except the first.
                    CallStackItem callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);

                    if (callStackItem == null) continue;
                    if (callStackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted) continue;
                    if (callStackItem.Inspections.AnyParameterCouldHaveSideEffects) continue;
                    if (callStackItem.Inspections.ThisCouldHaveSideEffects) continue;
                    if (callStackItem.Details.AnyParameterDoesNotHaveInstruction) continue;
                    if (callStackItem.Details.ThisHasNoInstruction) continue;

                    editor.RemoveInstructionCollection(callStackItem.AllInstructions, null);
                    // Applying after the first removal ends the pass, so remaining calls are
                    // handled on later passes. If no call qualifies, the editor is disposed
                    // without Apply.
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

        private static bool IsBlackListed(MethodDefinition caller, MethodDefinition callee)
        {
            if (caller.Name == ".ctor" && callee.Name == ".ctor") return true;
            return false;
        }
    }
}
