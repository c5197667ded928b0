using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    public class BranchInstruction
    {
        public readonly Instruction Instruction;

        public BranchInstruction(Instruction instruction)
        {
            Instruction = instruction;
            var targets = instruction.Operand as Instruction[] ?? new[] { (Instruction)instruction.Operand };
            AllPaths = targets.Select(t => new BranchPath(instruction, t)).Append(new BranchPath(instruction, instruction.Next)).ToArray();
        }

        // the targets in operand order, then the fall-through
        public IReadOnlyList<BranchPath> AllPaths { get; }
    }

    // an edge from a branch to an instruction it may continue at
    public class BranchPath
    {
        public readonly Instruction Branch;
        public readonly Instruction Next;

        public BranchPath(Instruction branch, Instruction next)
        {
            Branch = branch;
            Next = next;
        }
    }

    public class BranchEvaluationResult
    {
        public BranchEvaluationResult(MethodBody body, BranchInstruction branchInstruction, BranchStackItem stackItem, BranchPath determinedPath)
        {
            Body = body;
            BranchInstruction = branchInstruction;
            StackItem = stackItem;
            DeterminedPath = determinedPath;
        }

        public MethodBody Body { get; }

        public BranchInstruction BranchInstruction { get; }

        public BranchStackItem StackItem { get; }

        // the one path the branch always takes, or null
        public BranchPath DeterminedPath { get; }

        public bool IsPathKnown => DeterminedPath != null;
    }
}
