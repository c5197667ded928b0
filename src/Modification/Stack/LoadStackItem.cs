using AlreTro.Modification.Extensions;
using Mono.Cecil;

namespace AlreTro.Modification.Stack
{
    // ldloc, ldarg, ldfld, ldsfld and their address forms
    public class LoadStackItem : DetailedStackItem
    {
        private LoadInspections _inspections;

        public LoadStackItem(StackItem underlying) : base(underlying)
        {
        }

        public new LoadInspections Inspections => (LoadInspections)GetInspectionsForBase();

        protected override StackItemInspections GetInspectionsForBase()
        {
            return _inspections ?? (_inspections = new LoadInspections(Inspector, this, this));
        }
    }

    public class LoadInspections : StackItemInspections
    {
        public LoadInspections(IBodyInspector inspector, StackItem underlying, StackItem owner) : base(inspector, underlying, owner)
        {
        }

        // what is loaded: the VariableDefinition, the ParameterDefinition, or the field's type
        public object BestKnownValue
        {
            get
            {
                var ins = _underlying.Item;
                var body = _inspector.Body;
                return (object)ins.GetVariable(body) ?? (object)ins.GetParameter(body) ?? (ins.Operand as FieldReference)?.FieldType;
            }
        }
    }

    public class DupStackItem : DetailedStackItem
    {
        public readonly DupDetails Details;

        public DupStackItem(StackItem underlying) : base(underlying)
        {
            Details = new DupDetails(Loads[0]);
        }

        public class DupDetails
        {
            // the value that was duplicated
            public readonly StackItem Original;

            public DupDetails(StackItem original)
            {
                Original = original;
            }
        }
    }
}
