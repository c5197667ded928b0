using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
    // Branch targets and try blocks of a body; rebuilt after each edit
    public class BodyScan : IContainModificationCaches
    {
        private readonly MethodBody _body;
        private Dictionary<Instruction, List<TargetedInstruction>> _targets;
        private HashSet<Instruction> _entries;
        private TryBlock[] _tryBlocks;

        public BodyScan(MethodBody body)
        {
            _body = body;
        }

        public bool Initialized => _targets != null;

        public TryBlock[] TryBlocks => _tryBlocks;

        // the branch, switch and leave instructions that jump to target
        public IEnumerable<Instruction> TargetedBy(Instruction target)
        {
            return _targets.TryGetValue(target, out var list) ? list.Select(t => t.TargetedBy) : Enumerable.Empty<Instruction>();
        }

        // a branch target or a try, filter or handler start: the stack there does not come from straight-line code
        internal bool IsJoin(Instruction ins) => _targets.ContainsKey(ins) || _entries.Contains(ins);

        void IContainModificationCaches.InitializeInvariantCaches()
        {
        }

        void IContainModificationCaches.InitializeVariantCaches()
        {
            var targets = new Dictionary<Instruction, List<TargetedInstruction>>();
            void Add(Instruction by, Instruction target, int index, Instruction[] all)
            {
                if (!targets.TryGetValue(target, out var list))
                    targets[target] = list = new List<TargetedInstruction>();
                list.Add(TargetedInstruction.Create(by, target, index, all));
            }

            foreach (var ins in _body.Instructions)
            {
                if (ins.Operand is Instruction target)
                    Add(ins, target, -1, null);
                else if (ins.Operand is Instruction[] all)
                {
                    for (var i = 0; i < all.Length; i++)
                        Add(ins, all[i], i, all);
                }
            }

            _entries = new HashSet<Instruction>(_body.ExceptionHandlers.SelectMany(h => new[] { h.TryStart, h.HandlerStart, h.FilterStart }).Where(i => i != null));
            _tryBlocks = _body.ExceptionHandlers.ToBetterHandlers()
                .GroupBy(h => (h.Handler.TryStart, h.Handler.TryEnd))
                .Select(g => new TryBlock(g.ToArray()))
                .ToArray();
            _targets = targets;
        }

        void IContainModificationCaches.ClearVariantCaches()
        {
            _targets = null;
            _entries = null;
            _tryBlocks = null;
        }
    }
}
