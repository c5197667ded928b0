/*
 * Holds one recorded reflection call site: the calling method, the call instruction and analyzed
 * instructions in stats form, and the resolved member if one was found.
 */
using Mono.Cecil;
using AlreTro.Modification.Stats;

namespace AlreTro.Reflection
{
    public class ReflectionUsage
    {
        public readonly MethodDefinition Caller;
        // a member that we understood
        public readonly IMetadataTokenProvider DetectedMember;
        public readonly StatsInstruction CallInstruction;

        // the instructions that were analyzed to obtain this information
        public readonly StatsInstruction[] StackEvaluationInstructions;

        public ReflectionUsage(MethodDefinition caller, IMetadataTokenProvider detectedMember, StatsInstruction callInstruction, StatsInstruction[] stackEvaluationInstructions)
        {
            Caller = caller;
            DetectedMember = detectedMember;
            CallInstruction = callInstruction;
            StackEvaluationInstructions = stackEvaluationInstructions;
        }

        /// <summary>
        /// False for entries stored without a resolved member, such as those from
        /// RecordUndetectableUsage.
        /// </summary>
        public bool WasHandled => DetectedMember != null;
    }
}
