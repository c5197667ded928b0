using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class InlineDeterminableCallsStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.Inlining;
        protected override PassResult Process(Mono.Cecil.MethodDefinition method)
        {
            var all = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();

            if (all.Length == 0)
                return PassResult.NoneAvailable;

            if (EnqueueUnprocessedCalls(method, all))
                return PassResult.WaitingOnDependencies;

            using (var pendingEdits = Edit())
            {
                foreach (var call in all)
                {
                    ReplacementMethodCall info;
                    if (AllowedToRemoveCall(call) && IsCallWithDeterminableValue(call, out info))
                    {
                        var callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);

                        if (callStackItem != null
                            && !callStackItem.Inspections.AnyParameterCouldHaveSideEffects
                            && !callStackItem.Inspections.ThisCouldHaveSideEffects
                            && !callStackItem.Details.AnyParameterDoesNotHaveInstruction
                            && !callStackItem.Details.ThisHasNoInstruction
                            && !callStackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted)
                        {
                            if (callStackItem.HasLoads)
                                pendingEdits.RemoveInstructionCollection(callStackItem.LoadInstructions);

                            pendingEdits.Replace(callStackItem.Item, info.ReplacementInstruction);
                            return pendingEdits.Apply();
                        }
                    }
                }
            }

            return PassResult.NoneAvailable;
        }

        bool IsCallWithDeterminableValue(KnowableCallInstruction call, out ReplacementMethodCall info)
        {
            info = null;

            var typeDef = call.Known.ReturnType.Resolve();
            if (typeDef == null)
                return false;

            var instructions = call.Known.Body.Instructions;

            // This call does nothing else than returning a primitive constant.
            if (instructions.Count != 2)
                return false;

            // The return instruction.
            if (!instructions[1].IsReturn())
                return false;

            switch (typeDef.MetadataType)
            {
                case MetadataType.Boolean:
                case MetadataType.Char:
                case MetadataType.Single:
                case MetadataType.Double:
                case MetadataType.SByte:
                case MetadataType.Byte:
                case MetadataType.Int16:
                case MetadataType.UInt16:
                case MetadataType.Int32:
                case MetadataType.UInt32:
                case MetadataType.Int64:
                case MetadataType.UInt64:
                    // Must be a constant that can be replaced.
                    if (!instructions[0].IsLdcAny())
                        return false;

                    info = new ReplacementMethodCall(call.Known, instructions[0]);
                    return true;
                case MetadataType.String:
                    // Must be a string constant that can be replaced.
                    if (!instructions[0].IsLdStr())
                        return false;

                    info = new ReplacementMethodCall(call.Known, instructions[0]);
                    return true;
                default:
                    if (typeDef.IsEnum == false)
                        return false;

                    // Must be a constant that can be replaced.
                    if (!instructions[0].IsLdcIntAny())
                        return false;

                    info = new ReplacementMethodCall(call.Known, instructions[0]);
                    return true;
            }
        }
    }
}
