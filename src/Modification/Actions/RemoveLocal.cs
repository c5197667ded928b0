using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class RemoveLocal : IModificationAction
    {
        private readonly VariableDefinition _variable;

        private RemoveLocal(VariableDefinition variable)
        {
            _variable = variable;
        }

        public string Name => "Remove Local";

        public BaseAppliedAction CaptureAction()
        {
            return new RemoveLocalAppliedAction(this, _variable);
        }

        // The short forms (ldloc.1, stloc.s) name locals by index: expand them, drop the local, then shorten them again
        public void Apply(MethodDefinition method)
        {
            var body = method.Body;
            if (!body.Variables.Contains(_variable))
                return;

            body.SimplifyMacros();
            try
            {
                if (body.Instructions.Any(i => i.Operand == _variable))
                    throw new AbortedEditException($"Local {_variable} of {method} is still in use");

                foreach (var scope in method.DebugInformation.GetScopes().Where(s => s.HasVariables))
                {
                    foreach (var info in scope.Variables.Where(v => v.Index == _variable.Index).ToArray())
                        scope.Variables.Remove(info);
                }

                body.Variables.Remove(_variable);
            }
            finally
            {
                body.OptimizeMacros();
            }
        }

        public static IModificationAction Create(VariableDefinition variable)
        {
            return new RemoveLocal(variable);
        }
    }
}
