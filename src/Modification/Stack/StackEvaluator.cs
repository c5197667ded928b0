using System.Collections.Generic;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    // Builds the expression tree of what an instruction pops by walking backwards through straight-line code,
    // matching each popped value to its producer with the push/pop counts.
    public class StackEvaluator
    {
        private readonly IBodyInspector _inspector;

        public StackEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        public DetailedStackItem Evaluate(Instruction ins)
        {
            return ins == null ? null : (DetailedStackItem)new Walk(_inspector).Root(ins, true);
        }

        // null when the call's tree is not self-contained, so it cannot be removed or rewritten as a whole
        public CallStackItem EvaluateForCall(KnowableCallInstruction call)
        {
            return Evaluate(call.Instruction) is CallStackItem item && !item.Unclean ? item : null;
        }

        // the root undecorated, for wrappers such as BranchStackItem
        internal StackItem EvaluateUndecorated(Instruction ins) => new Walk(_inspector).Root(ins, false);

        private class Walk
        {
            private static readonly StackItem[] NoLoads = new StackItem[0];
            private readonly IBodyInspector _inspector;
            private readonly BodyScan _scan;
            private Instruction _cursor;      // the earliest instruction walked so far
            private StackItem _owedDup;       // the lower copy of a dup, owed to the next value asked for
            private bool _broken, _unclean;
            private List<Instruction> _extra;

            public Walk(IBodyInspector inspector)
            {
                _inspector = inspector;
                _scan = inspector.Scan;
            }

            public StackItem Root(Instruction ins, bool detailed)
            {
                var root = Node(ins);
                var unclean = _unclean || _owedDup != null;
                var core = new StackItem(_inspector, ins, (StackItem[])root.Loads, (List<Instruction>)root.MetaInstructions, _extra, unclean);
                return detailed ? Decorate(core) : core;
            }

            private StackItem Node(Instruction ins)
            {
                _cursor = ins;
                List<Instruction> meta = null;
                while (_cursor.Previous != null && _cursor.Previous.OpCode.OpCodeType == OpCodeType.Prefix)
                {
                    _cursor = _cursor.Previous;
                    (meta ?? (meta = new List<Instruction>())).Insert(0, _cursor);
                }

                var loads = new StackItem[ins.StackPopCount(_inspector.Body.Method)];
                for (var i = loads.Length - 1; i >= 0; i--)
                    loads[i] = Value();
                return Decorate(new StackItem(_inspector, ins, loads, meta, null, false));
            }

            // the producer of the next value down the stack
            private StackItem Value()
            {
                while (true)
                {
                    if (_owedDup != null)
                    {
                        var owed = _owedDup;
                        _owedDup = null;
                        return owed;
                    }

                    var previous = _cursor.Previous;
                    switch (Classify(previous))
                    {
                        case CollectorType.None:
                            _broken = true;
                            return new DetailedStackItem(new StackItem(_inspector, null, NoLoads, null, null, false));
                        case CollectorType.Dup:
                            var dup = Node(previous);
                            _owedDup = new DupStackItem(dup);
                            return dup;
                        case CollectorType.Collect:
                            return Node(previous);
                    }

                    // Skip: a nop is passed over; a statement in between consumes its own values
                    if (previous.OpCode.Code == Code.Nop)
                    {
                        (_extra ?? (_extra = new List<Instruction>())).Add(previous);
                        _cursor = previous;
                    }
                    else
                    {
                        _unclean = true;
                        Node(previous);
                    }
                }
            }

            // what to do with the instruction before the cursor; None where straight-line code ends
            private CollectorType Classify(Instruction previous)
            {
                if (_broken || previous == null || _scan.IsJoin(_cursor) || EndsStraightLine(previous))
                    return CollectorType.None;
                if (previous.OpCode.Code == Code.Dup)
                    return CollectorType.Dup;
                return previous.StackPushCount() == 1 ? CollectorType.Collect : CollectorType.Skip;
            }

            private static bool EndsStraightLine(Instruction ins)
            {
                switch (ins.OpCode.FlowControl)
                {
                    case FlowControl.Branch:
                    case FlowControl.Cond_Branch:
                    case FlowControl.Return:
                    case FlowControl.Throw:
                        return true;
                }

                return ins.OpCode.Code == Code.Jmp;
            }

            private static StackItem Decorate(StackItem core)
            {
                if (!core.HasInstruction)
                    return new DetailedStackItem(core);

                var ins = core.Item;
                switch (ins.OpCode.Code)
                {
                    case Code.Dup:
                        return new DupStackItem(core);
                    case Code.Call:
                    case Code.Callvirt:
                    case Code.Newobj:
                        return new CallStackItem(core);
                    case Code.Ldfld:
                    case Code.Ldsfld:
                    case Code.Ldflda:
                    case Code.Ldsflda:
                    case Code.Ldarg_S:
                    case Code.Ldarga_S:
                    case Code.Ldloc_S:
                    case Code.Ldloca_S:
                    case Code.Ldarg:
                    case Code.Ldarga:
                    case Code.Ldloc:
                    case Code.Ldloca:
                        return new LoadStackItem(core);
                }

                return ins.OpCode.Code >= Code.Ldarg_0 && ins.OpCode.Code <= Code.Ldloc_3 ? new LoadStackItem(core) : new DetailedStackItem(core);
            }
        }
    }
}
