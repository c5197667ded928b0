/*
 * Records a pending removal of an instruction range from a method body, together with the
 * instruction that branches should point to afterwards. CaptureAction reports the removed
 * instructions as stats. Apply performs the removal through the body's smart IL processor.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    [DebuggerDisplay("Removing: {_range}")]
    internal class RemoveRange : IModificationAction
    {
        private readonly Instruction _newBranchTarget;
        private readonly InstructionRange _range;

        private RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
            _newBranchTarget = newBranchTarget;
        }

        public string Name
        {
            get { return "Remove Range"; }
        }

        public BaseAppliedAction CaptureAction()
        {
            return new AppliedAction(
                this,
                _range.Sequence.ToStats().ToArray(),
                null,
                null);
        }

        public void Apply(MethodDefinition method)
        {
            // The processor is taken from the method passed in, not from anything captured at
            // creation.
            method.Body.GetSmartILProcessor().RemoveRange(_range, _newBranchTarget);
        }

        /// <summary>
        /// The constructor is private, so this factory is the only way to build the action.
        /// </summary>
        public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
            return new RemoveRange(range, newBranchTarget);
        }
    }
}
