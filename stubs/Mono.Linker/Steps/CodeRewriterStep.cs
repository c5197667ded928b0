// Stands in for Mono.Linker.Steps.CodeRewriterStep: instance methods of types never instantiated get a body that throws.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public abstract class CodeRewriterStep : BaseStep
    {
        protected override void Process()
        {
            if (!Context.IsOptimizationEnabled(CodeOptimizations.UnreachableBodies) || Context.MarkedKnownMembers.NotSupportedExceptionCtorString == null)
                return;

            var types = Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link)
                .SelectMany(a => a.Modules).SelectMany(m => m.GetTypes()).ToList();

            // An instance of a type is also one of each of its base types.
            var instantiated = new HashSet<TypeDefinition>();
            foreach (var type in Context.GetAssemblies().SelectMany(a => a.Modules).SelectMany(m => m.GetTypes()).Where(Annotations.IsInstantiated))
            {
                for (var t = type; t != null && instantiated.Add(t); t = t.BaseType.TryResolve())
                {
                }
            }

            foreach (var type in types)
            {
                if (type.IsValueType || type.IsInterface || instantiated.Contains(type) || Annotations.IsPreserved(type))
                    continue;
                foreach (var method in type.Methods.Where(m => !m.IsStatic && m.HasBody && Annotations.IsMarked(m)).ToList())
                    RewriteBodyToLinkedAway(method);
            }
        }

        protected abstract void RewriteBodyToLinkedAway(MethodDefinition method);
    }
}
