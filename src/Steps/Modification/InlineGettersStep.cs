using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Stack;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.ILPreProcessor;
using Ext = AlreTro.Modification.Stack.StackItemUtils;

namespace AlreTro.Steps.Modification
{
    public class InlineGettersStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.InlineGetters;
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

                        if (callStackItem != null
                            && !callStackItem.Inspections.AnyParameterCouldHaveSideEffects
                            && !callStackItem.Details.AnyParameterDoesNotHaveInstruction)
                        {
                            // There are three different kinds of getters.
                            bool isInvalidParameterList = !info.ResolvedFieldDefinition.IsStatic && info.Method.IsStatic &&
                                                          info.Method.Parameters.Count == 1;
                            bool isStaticGetter = info.ResolvedFieldDefinition.IsStatic && !info.Method.IsStatic;
                            bool isInstanceGetter = !isInvalidParameterList;

                            bool isInterfaceCallToValueTypeMethod = call.Known.DeclaringType.IsValueType && call.CallInstruction.MethodResolved.DeclaringType.IsInterface && !isStaticGetter;
                            bool specialCaseSelfOrDuplicatedForInterfaceCallOnValueType = false;
                            if (isInterfaceCallToValueTypeMethod)
                            {
                                if (!callStackItem.Details.IsBoxedCall ||
                                    !(callStackItem.Details.This.HasLoads && callStackItem.Details.This.Loads[0].Item.IsLoad()))
                                {
                                    // not compatible, try next call
                                    continue;
                                }

                                specialCaseSelfOrDuplicatedForInterfaceCallOnValueType = true;
                            }

                            if ((isStaticGetter || !callStackItem.Details.HasThis ||
                                callStackItem.Inspections.ThisType.Resolve().DerivesFrom(info.ResolvedFieldDefinition.DeclaringType, true)))
                            {
                                if ((!isStaticGetter || !callStackItem.Inspections.LoadInstructionOtherThanFirstIsTargeted) &&
                                    (!isInstanceGetter || !callStackItem.Inspections.ParameterInstructionOtherThanFirstIsTargeted))
                                {
                                    if (isStaticGetter && (callStackItem.Inspections.ThisCouldHaveSideEffects
                                        || callStackItem.Details.ThisHasNoInstruction))
                                    {
                                        continue;
                                    }

                                    if (isStaticGetter)
                                        pendingEdits.RemoveInstructionCollection(callStackItem.Details.This.AllInstructions);

                                    if (isInstanceGetter)
                                        pendingEdits.RemoveInstructionCollection(Ext.AllInstructions(callStackItem.Details.Parameters.Skip(info.Method.IsStatic && !info.ResolvedFieldDefinition.IsStatic ? 1 : 0)));

                                    if (callStackItem.HasMetaInstructions)
                                        pendingEdits.RemoveInstructionCollection(callStackItem.MetaInstructions);

                                    if (specialCaseSelfOrDuplicatedForInterfaceCallOnValueType)
                                    {
                                        // (1) For interface methods we'll have a box instruction and need to convert it back to a regular pointer load
                                        // (2) Same if we went up the stack and found a duplicated instruction which has a `this` pointer, e.g:
                                        /*
                                           IL__01: ldloca.s $V_02
                                           IL__03: dup
                                           IL__04: ldfld int32 UnityEngine.UIElements.TemplateContainer::templateId
                                           IL__09: vstr int32 System.Object::$stackval	// It's at this point we find out the stack value is a dup
                                           IL__0f: call instance class System.Object UnityEngine.UIElements.BindingResult::get_context()
                                           ...
                                           IL__26: ldloc.2
                                           IL__27: beq.s IL_37
                                           IL__29: ldloca.s 'object'
                                           IL__2c: initobj 'object'	// It is at this point we replace this value to the 'self' pointer, stack affecting but requires no infrastructure for tracking copies
                                         */
                                        var loadAddress = ConvertToLoadAddress(callStackItem.Details.This.SelfOrDuplicated.Loads[0].Item);
                                        pendingEdits.RemoveInstructionCollection(callStackItem.Details.This.AllInstructions);
                                        pendingEdits.Replace(callStackItem.Item, new ReplacementInstruction[] { loadAddress, info.ReplacementInstruction });
                                    }
                                    else
                                    {
                                        pendingEdits.Replace(callStackItem.Item, info.ReplacementInstruction);
                                    }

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

        internal static ReplacementInstruction ConvertToLoadAddress(Mono.Cecil.Cil.Instruction ins)
        {
            return new ReplacementInstruction(ins.OpCode.ToLoadAddress(out var overrideOperand) , overrideOperand != null ? overrideOperand : ins.Operand);
        }

        bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
        {
            info = null;

            // Body consists only of ldsfld and return
            var instructions = call.Known.Body.Instructions;
            Mono.Cecil.Cil.Instruction fieldInstruction = null;
            if (instructions.Count == 2 && instructions[0].OpCode == OpCodes.Ldsfld && instructions[1].OpCode == OpCodes.Ret)
            {
                fieldInstruction = instructions[0];
            }
            // Body consists only of ldarg0, ldfld  and return (instance getter)
            else if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldfld && instructions[2].OpCode == OpCodes.Ret)
            {
                fieldInstruction = instructions[1];
            }

            return IsModifiableCallCommon(call, caller, fieldInstruction, out info);
        }

        internal static bool IsModifiableCallCommon(KnowableCallInstruction call, MethodDefinition caller, Mono.Cecil.Cil.Instruction fieldInstruction, out ReplacementMethodCallForField info)
        {
            info = null;
            if (fieldInstruction == null)
                return false;

            var fieldReference = (FieldReference)fieldInstruction.Operand;

            var fieldDefinition = fieldReference.Resolve();
            if (fieldDefinition == null)
                return false;

            FieldReference importedField;
            if (fieldReference.DeclaringType.IsGenericInstance)
            {
                // In that case, we need to resolve the generic types
                // Now, this is a bit weird that we select call.Known as the caller, as this is in fact caller
                // But, we need to obtain the imported version of the field for caller, not for the method where the
                // instance is defined. Ideally, we would have the ReplacementMethodCallForField handle these cases
                // but we do want it somewhat simple. This should work for all cases we care about.
                if (call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
                    return false;
                var resolver = TypeResolver.For(call.CallInstruction.Method.DeclaringType, call.Original);
                var concreteType = resolver.Resolve(fieldReference.DeclaringType);
                var importedConcreteType = caller.Module.ImportReference(concreteType, caller);
                importedField = caller.Module.ImportReference(new FieldReference(fieldReference.Name, caller.Module.ImportReference(fieldReference.FieldType, importedConcreteType), concreteType), caller);
            }
            else
            {
                importedField = caller.Module.ImportReference(fieldReference);
            }

            var makePublic = false;
            if (LinkerOptions.Dotnetruntime != DotnetRuntime.Il2Cpp && !fieldDefinition.IsPublic &&
                !fieldDefinition.IsVisibleTo(caller))
            {
                if (!LinkerOptions.AllowVisibilityChanges)
                    return false;

                makePublic = true;
            }

            info = new ReplacementMethodCallForField(call.Known, fieldInstruction.OpCode, fieldDefinition, importedField, makePublic);
            return true;
        }
    }
}
