using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Rooting
{
    // Roots every MonoBehaviour and ScriptableObject type of one assembly; the mark step keeps their members and serialized fields.
    public class ResolveFromMonoBehaviours : BaseUnityStep
    {
        readonly AssemblyDefinition _assembly;

        public ResolveFromMonoBehaviours(AssemblyDefinition assembly)
        {
            _assembly = assembly;
        }

        protected virtual IEnumerable<AssemblyDefinition> Assemblies => new[] { _assembly };

        protected override void Process()
        {
            foreach (var type in Assemblies.SelectMany(a => a.AllDefinedTypes()))
            {
                if (!MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
                    continue;
                RootMarking.MarkType(Context, type);
                Annotations.AddSerializedType(type);
            }
        }
    }

    // The same for every assembly outside the class libraries.
    public class ResolveFromAllUserMonoBehaviours : ResolveFromMonoBehaviours
    {
        public ResolveFromAllUserMonoBehaviours()
            : base(null)
        {
        }

        protected override IEnumerable<AssemblyDefinition> Assemblies => Context.GetAssemblies().Where(a => !AssemblyUtils.IsCore(a));
    }
}
