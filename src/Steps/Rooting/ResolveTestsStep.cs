using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Rooting
{
    // Roots the fixtures of test assemblies: types and methods that carry an NUnit or Unity test attribute, with their constructors.
    public class ResolveTestsStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var type in Context.GetAssemblies().Where(TestUtilities.IsTestAssembly).SelectMany(a => a.AllDefinedTypes()))
            {
                var tests = type.Methods.Where(m => IsTest(m)).ToList();
                if (tests.Count == 0 && !IsTest(type))
                    continue;

                RootMarking.MarkType(Context, type);
                foreach (var method in tests.Concat(type.Methods.Where(m => m.IsConstructor && !m.IsStatic)))
                    Annotations.Mark(method);
            }
        }

        static bool IsTest(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(ca => ca.AttributeType.Namespace == "NUnit.Framework" || ca.AttributeType.Namespace == "UnityEngine.TestTools");
        }
    }
}
