namespace AlreTro.Steps.Rooting
{
    // Keeps UnityEngine.MonoBehaviour and its constructor: the engine creates scripts through it.
    public class ResolveMonoBehaviourItselfStep : BaseUnityStep
    {
        protected override void Process()
        {
            var monoBehaviour = MonoBehaviorUtilities.FindMonoBehaviour(Context);
            if (monoBehaviour != null)
                RootMarking.MarkTypeAndDefaultConstructor(Context, monoBehaviour);
        }
    }
}
