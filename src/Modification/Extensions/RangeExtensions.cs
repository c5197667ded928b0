using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class RangeExtensions
    {
        public static InstructionRange CreateRange(this Instruction start, Instruction end)
        {
            var sequence = new List<Instruction>();
            for (var ins = start; ins != end; ins = ins.Next)
            {
                if (ins == null)
                    throw new AbortedEditException($"`{end}` does not follow `{start}`");
                sequence.Add(ins);
            }

            sequence.Add(end);
            return new InstructionRange(sequence.ToArray());
        }

        // Splits into runs that are contiguous in the body
        public static InstructionRange[] ToRanges(this Instruction[] instructions)
        {
            var ranges = new List<InstructionRange>();
            var run = new List<Instruction>();
            foreach (var ins in instructions.Distinct())
            {
                if (run.Count > 0 && run[run.Count - 1].Next != ins)
                {
                    ranges.Add(new InstructionRange(run.ToArray()));
                    run.Clear();
                }

                run.Add(ins);
            }

            if (run.Count > 0)
                ranges.Add(new InstructionRange(run.ToArray()));
            return ranges.ToArray();
        }
    }
}
