using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
    public static class StatsExtensions
    {
        public static StatsInstruction ToStats(this Instruction instruction)
        {
            return instruction == null ? null : new StatsInstruction(instruction);
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<Instruction> instructions)
        {
            return instructions.Select(i => i.ToStats());
        }

        public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<ReplacementInstruction> replacements)
        {
            return replacements.Select(r => new StatsInstruction(r));
        }
    }
}
