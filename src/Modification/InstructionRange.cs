using System.Collections.Generic;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    // a contiguous run of instructions, End included
    public class InstructionRange
    {
        private readonly Instruction[] _sequence;
        private HashSet<Instruction> _set;

        public InstructionRange(Instruction[] sequence)
        {
            _sequence = sequence;
        }

        public Instruction Start => _sequence.Length == 0 ? null : _sequence[0];

        public Instruction End => _sequence.Length == 0 ? null : _sequence[_sequence.Length - 1];

        public IEnumerable<Instruction> Sequence => _sequence;

        public bool Contains(Instruction ins) => (_set ?? (_set = new HashSet<Instruction>(_sequence))).Contains(ins);
    }
}
