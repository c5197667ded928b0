using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class FollowExtensions
    {
        // Reachability from the first instruction along fall-through and branch edges that shouldFollow accepts.
        // A handler (and its filter) is entered once the start of its try block is reached.
        public static HashSet<Instruction> Follow(this IBodyInspector inspector, Func<Instruction, Instruction, bool> shouldFollow)
        {
            var body = inspector.Body;
            var marked = new HashSet<Instruction>();
            var work = new Stack<Instruction>();

            void Mark(Instruction ins)
            {
                if (ins != null && marked.Add(ins))
                    work.Push(ins);
            }

            Mark(body.Instructions.FirstOrDefault());
            int before;
            do
            {
                while (work.Count > 0)
                {
                    var ins = work.Pop();
                    foreach (var next in Successors(ins))
                    {
                        if (next != null && shouldFollow(ins, next))
                            Mark(next);
                    }
                }

                before = marked.Count;
                foreach (var handler in body.ExceptionHandlers.Where(h => marked.Contains(h.TryStart)))
                {
                    Mark(handler.FilterStart);
                    Mark(handler.HandlerStart);
                }
            } while (marked.Count != before);

            return marked;
        }

        private static IEnumerable<Instruction> Successors(Instruction ins)
        {
            if (ins.Operand is Instruction target)
                yield return target;
            else if (ins.Operand is Instruction[] targets)
            {
                foreach (var t in targets)
                    yield return t;
            }

            switch (ins.OpCode.FlowControl)
            {
                case FlowControl.Branch:
                case FlowControl.Return:
                case FlowControl.Throw:
                    yield break;
            }

            yield return ins.Next;
        }
    }
}
