using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    // call, callvirt and newobj
    public class CallStackItem : DetailedStackItem
    {
        public readonly CallDetails Details;
        private CallInspections _inspections;

        public CallStackItem(StackItem underlying) : base(underlying)
        {
            Details = new CallDetails(this);
        }

        public new CallInspections Inspections => (CallInspections)GetInspectionsForBase();

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections ?? (_inspections = new CallInspections(Inspector, this, this));
        }

        public class CallDetails
        {
            public CallDetails(StackItem call)
            {
                HasThis = call.Item.OpCode.Code != Code.Newobj && ((MethodReference)call.Item.Operand).HasThis;
                This = HasThis ? call.Loads[0] : null;
                Parameters = call.Loads.Skip(HasThis ? 1 : 0).ToArray();
            }

            public bool HasThis { get; }

            public StackItem This { get; }

            public IEnumerable<StackItem> Parameters { get; }

            public bool IsBoxedCall => HasThis && This.HasInstruction && This.Item.OpCode.Code == Code.Box;

            public bool ThisHasNoInstruction => HasThis && !This.HasInstruction;

            public bool AnyParameterDoesNotHaveInstruction => Parameters.Any(p => !p.HasInstruction);
        }

        public class CallInspections : StackItemInspections
        {
            private readonly CallDetails _details;

            public CallInspections(IBodyInspector inspector, CallStackItem underlying, StackItem owner) : base(inspector, underlying, owner)
            {
                _details = underlying.Details;
            }

            // the static type of the receiver; the called method's type when nothing better is known
            public TypeReference ThisType =>
                (_details.HasThis ? TypeOf(_details.This, _inspector.Body) : null) ?? ((MethodReference)_underlying.Item.Operand).DeclaringType;

            public bool AnyParameterCouldHaveSideEffects => _inspector.SideEffectEvaluator.CouldHaveSideEffects(_details.Parameters);

            public bool ThisCouldHaveSideEffects => _details.HasThis && _inspector.SideEffectEvaluator.CouldHaveSideEffects(_details.This);

            public bool LoadInstructionOtherThanFirstIsTargeted => AnyTargeted(_underlying.LoadInstructions.Skip(1));

            public bool ParameterInstructionOtherThanFirstIsTargeted => AnyTargeted(StackItemUtils.AllInstructions(_details.Parameters).Skip(1));

            private bool AnyTargeted(IEnumerable<Instruction> instructions) => instructions.Any(i => _inspector.Scan.TargetedBy(i).Any());

            private static TypeReference TypeOf(StackItem item, MethodBody body)
            {
                if (!item.HasInstruction)
                    return null;

                var ins = item.Item;
                switch (ins.OpCode.Code)
                {
                    case Code.Dup:
                        return TypeOf(item.Loads[0], body);
                    case Code.Newobj:
                        return ((MethodReference)ins.Operand).DeclaringType;
                    case Code.Call:
                    case Code.Callvirt:
                        return ((MethodReference)ins.Operand).ReturnType;
                    case Code.Box:
                    case Code.Castclass:
                    case Code.Isinst:
                    case Code.Unbox_Any:
                        return (TypeReference)ins.Operand;
                    case Code.Ldstr:
                        return body.Method.Module.TypeSystem.String;
                }

                var type = ins.GetVariable(body)?.VariableType ?? ins.GetParameter(body)?.ParameterType ?? (ins.Operand as FieldReference)?.FieldType;
                return type is ByReferenceType byRef ? byRef.ElementType : type;
            }
        }
    }
}
