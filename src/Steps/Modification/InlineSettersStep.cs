using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
    public class InlineSettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.InlineSetters;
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
                    ReplacementMethodCallForField info;
                    if (IsModifiableCall(call, method, out info))
                    {
                        var callStackItem = Inspector.StackEvaluator.EvaluateForCall(call);

                        if (callStackItem != null)
                        {
                            if (!call.Known.DeclaringType.IsValueType || !call.CallInstruction.MethodResolved.DeclaringType.IsInterface)
                            { 
                                if (!callStackItem.Details.HasThis || callStackItem.Inspections.ThisType.Resolve().DerivesFrom(info.ResolvedFieldDefinition.DeclaringType, true))
                                {
                                    pendingEdits.Replace(callStackItem.Item, info.ReplacementInstruction);

                                    if (callStackItem.HasExtraInstructions)
                                        pendingEdits.RemoveInstructionCollection(callStackItem.ExtraInstructions);

                                    if (info.MakePublic)
                                        pendingEdits.MakePublic(info.ResolvedFieldDefinition);
                                }
                            }
                        }
                    }
                }

                return pendingEdits.Apply();
            }
        }

        bool IsModifiableCall(KnowableCallInstruction call, Mono.Cecil.MethodDefinition caller, out ReplacementMethodCallForField info)
        {
            info = null;
            if (call.Known.Parameters.Count > 1)
                return false;

            if (!call.Known.HasParameters)
                return false;

            // Body consists only of ldarg0, stsfld and return
            var instructions = call.Known.Body.Instructions;
            Mono.Cecil.Cil.Instruction fieldInstruction = null;
            if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Stsfld && instructions[2].OpCode == OpCodes.Ret)
            {
                fieldInstruction = instructions[1];
            }
            // Body consists only of ldarg0, ldarg1, stfld and return (instance setter)
            else if (instructions.Count == 4 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldarg_1 && instructions[2].OpCode == OpCodes.Stfld && instructions[3].OpCode == OpCodes.Ret)
            {
                fieldInstruction = instructions[2];
            }

            return InlineGettersStep.IsModifiableCallCommon(call, caller, fieldInstruction, out info);
        }
    }
}
