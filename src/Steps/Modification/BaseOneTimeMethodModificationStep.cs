using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    // For steps whose edit would apply again on every pass
    public abstract class BaseOneTimeMethodModificationStep : BaseMethodModificationStep
    {
        private readonly HashSet<MethodDefinition> _processed = new HashSet<MethodDefinition>();

        protected sealed override PassResult Process(MethodDefinition method)
        {
            return _processed.Add(method) ? ProcessOnce(method) : PassResult.NoneAvailable;
        }

        protected abstract PassResult ProcessOnce(MethodDefinition method);
    }
}
