using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
    // A node of an expression tree: Item produces the value from the values it pops (Loads, in push order).
    // Without an instruction the producer is unknown (a join, a handler entry, the start of the body).
    public class StackItem
    {
        internal readonly IBodyInspector Inspector;
        // true on a root whose instructions are not self-contained: a statement lies inside, or a dup copy is used later
        internal readonly bool Unclean;

        internal StackItem(IBodyInspector inspector, Instruction item, StackItem[] loads, List<Instruction> meta, List<Instruction> extra, bool unclean)
        {
            Inspector = inspector;
            Item = item;
            Loads = loads;
            MetaInstructions = meta;
            ExtraInstructions = extra;
            Unclean = unclean;
        }

        protected StackItem(StackItem other)
            : this(other.Inspector, other.Item, (StackItem[])other.Loads, (List<Instruction>)other.MetaInstructions, (List<Instruction>)other.ExtraInstructions, other.Unclean)
        {
        }

        public Instruction Item { get; }

        public bool HasInstruction => Item != null;

        public IReadOnlyList<StackItem> Loads { get; }

        public bool HasLoads => Loads.Count > 0;

        // skipped nops inside the expression; null when there are none
        public IReadOnlyCollection<Instruction> ExtraInstructions { get; }

        public bool HasExtraInstructions => ExtraInstructions != null;

        // prefixes of Item (constrained., volatile., tail., ...)
        public IEnumerable<Instruction> MetaInstructions { get; }

        public bool HasMetaInstructions => MetaInstructions != null;

        public StackItem SelfOrDuplicated => Item?.OpCode.Code == Code.Dup && HasLoads ? Loads[0] : this;

        // Item, its prefixes and all loads, in body order
        public IEnumerable<Instruction> AllInstructions
        {
            get
            {
                var set = new HashSet<Instruction>();
                Collect(this, set);
                var list = new List<Instruction>();
                for (var ins = Item; ins != null && list.Count < set.Count; ins = ins.Previous)
                {
                    if (set.Contains(ins))
                        list.Add(ins);
                }

                list.Reverse();
                return list;
            }
        }

        public IEnumerable<Instruction> LoadInstructions => AllInstructions.Where(i => i != Item);

        private static void Collect(StackItem item, HashSet<Instruction> set)
        {
            if (!item.HasInstruction)
                return;
            set.Add(item.Item);
            if (item.HasMetaInstructions)
                set.UnionWith(item.MetaInstructions);
            foreach (var load in item.Loads)
                Collect(load, set);
        }
    }

    public class DetailedStackItem : StackItem
    {
        private StackItemInspections _inspections;

        public DetailedStackItem(StackItem underlying) : base(underlying)
        {
        }

        public StackItemInspections Inspections => GetInspectionsForBase();

        protected virtual StackItemInspections GetInspectionsForBase()
        {
            return _inspections ?? (_inspections = new StackItemInspections(Inspector, this, this));
        }
    }

    public class StackItemInspections
    {
        protected readonly IBodyInspector _inspector;
        protected readonly StackItem _underlying;
        protected readonly StackItem _owner;

        public StackItemInspections(IBodyInspector inspector, StackItem underlying, StackItem owner)
        {
            _inspector = inspector;
            _underlying = underlying;
            _owner = owner;
        }

        // The value behind the owner: through dups, and through an ldloc to what the local's only store put there
        // (but not to a newobj, where the load's variable type tells more). Never null; the owner when nothing better is known.
        public StackItem BestKnownStackItem
        {
            get
            {
                var item = _owner;
                for (var depth = 0; depth < 32; depth++)
                {
                    StackItem next = null;
                    if (item is DupStackItem dup)
                        next = dup.Details.Original;
                    else if (item.HasInstruction && item.Item.IsLdloc())
                        next = StoredValue(item.Item.GetVariable(_inspector.Body));

                    if (next == null || !next.HasInstruction || next.Item.OpCode.Code == Code.Newobj && item.Item.IsLdloc())
                        break;
                    item = next;
                }

                return item;
            }
        }

        private StackItem StoredValue(VariableDefinition variable)
        {
            var body = _inspector.Body;
            Instruction store = null;
            foreach (var ins in body.Instructions)
            {
                if (ins.GetVariable(body) != variable || ins.IsLdloc())
                    continue;
                if (store != null || !ins.IsStloc())
                    return null;
                store = ins;
            }

            return store == null ? null : _inspector.StackEvaluator.Evaluate(store).Loads[0];
        }
    }

    public static class StackItemUtils
    {
        public static IEnumerable<Instruction> AllInstructions(IEnumerable<StackItem> items)
        {
            return items.SelectMany(i => i.AllInstructions).Distinct();
        }
    }
}
