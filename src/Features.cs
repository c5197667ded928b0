using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    // The body modification features enabled for the core, user and engine assemblies.
    public class Features
    {
        HashSet<Feature> _core = new HashSet<Feature>();
        HashSet<Feature> _user = new HashSet<Feature>();
        HashSet<Feature> _unity = new HashSet<Feature>();

        public void PopulateFromOptions()
        {
            _core = Combine(LinkerOptions.EnableFeature, LinkerOptions.EnableFeatureForCore);
            _user = Combine(LinkerOptions.EnableFeature, LinkerOptions.EnableFeatureForUser);
            _unity = Combine(LinkerOptions.EnableFeature, LinkerOptions.EnableFeatureForUnity);
        }

        static HashSet<Feature> Combine(params List<Feature>[] lists)
        {
            return new HashSet<Feature>(lists.Where(l => l != null).SelectMany(l => l));
        }

        public bool AnyEnabled => _core.Count + _user.Count + _unity.Count > 0;

        public bool IsEnabledForAny(Feature feature)
        {
            return IsIn(_core, feature) || IsIn(_user, feature) || IsIn(_unity, feature);
        }

        public bool AnyEnabledFor(MethodDefinition method)
        {
            return AnyEnabledFor(method.Module.Assembly);
        }

        public bool AnyEnabledFor(AssemblyDefinition assembly)
        {
            return For(assembly).Count > 0;
        }

        public bool IsEnabledFor(Feature feature, MethodDefinition method)
        {
            return IsIn(For(method.Module.Assembly), feature);
        }

        static bool IsIn(HashSet<Feature> features, Feature feature)
        {
            return features.Contains(feature) || features.Contains(Feature.All);
        }

        HashSet<Feature> For(AssemblyDefinition assembly)
        {
            if (AssemblyUtils.IsCore(assembly))
                return _core;
            var name = assembly.Name.Name;
            return name.StartsWith("UnityEngine") || name.StartsWith("UnityEditor") || assembly.IsUnityEngineModule() ? _unity : _user;
        }
    }
}
