/*
 * Describes one jump from a branching instruction to its target and lets that jump be redirected.
 * Create picks a plain version that replaces the branch's operand, or, for a switch entry, one
 * that overwrites a single slot of the switch's target array.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
    public class TargetedInstruction
    {
        public readonly Instruction TargetedBy;
        public readonly Instruction Target;

        private TargetedInstruction(Instruction targetedBy, Instruction target)
        {
            TargetedBy = targetedBy;
            Target = target;
        }

        public static TargetedInstruction Create(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] switchTargets)
        {
            // A switchIndex of -1 marks an ordinary branch; any other value is used as an index
            // into switchTargets.
            if (switchIndex == -1)
            {
                return new TargetedInstruction(targetedBy, target);
            }
            else
            {
                return new SwitchTargetedInstruction(targetedBy, target, switchIndex, switchTargets);
            }
        }

        public virtual void Update(Instruction newTarget)
        {
            TargetedBy.Operand = newTarget;
        }

        private class SwitchTargetedInstruction : TargetedInstruction
        {
            private readonly int _switchIndex;
            private readonly Instruction[] _switchTargets;

            public SwitchTargetedInstruction(Instruction targetedBy, Instruction target, int switchIndex, Instruction[] switchTargets) :
                base(targetedBy, target)
            {
                _switchIndex = switchIndex;
                _switchTargets = switchTargets;
            }

            public override void Update(Instruction newTarget)
            {
                // Writes into the array passed at creation, so the switch changes only if that
                // array is the switch's own operand.
                _switchTargets[_switchIndex] = newTarget;
            }
        }
    }
}
