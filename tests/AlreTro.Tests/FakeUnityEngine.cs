namespace AlreTro.Tests
{
    // The C# source of a tiny UnityEngine.dll, an engine module itself: the types and attributes the engine-aware code looks for.
    public static class FakeUnityEngine
    {
        public const string Source = @"
using System;
[assembly: UnityEngine.UnityEngineModuleAssembly]
namespace UnityEngine
{
    public class Object { IntPtr m_CachedPtr; }
    public class Component : Object { }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }
    public sealed class SerializeField : Attribute { }
    public sealed class SerializeReference : Attribute { }
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Assembly)] public sealed class UnityEngineModuleAssembly : Attribute { }
    public interface ISubsystem { }
}
namespace UnityEngine.Scripting
{
    public class PreserveAttribute : Attribute { }
    public sealed class RequiredByNativeCodeAttribute : Attribute
    {
        public RequiredByNativeCodeAttribute() { }
        public RequiredByNativeCodeAttribute(bool optional) { }
        public bool Optional { get; set; }
    }
    public sealed class UsedByNativeCodeAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Assembly)] public sealed class AlwaysLinkAssemblyAttribute : Attribute { }
    public sealed class RequiredInterfaceAttribute : Attribute { public RequiredInterfaceAttribute(Type type) { } }
    public sealed class RequiredMemberAttribute : Attribute { }
    public sealed class RequireAttributeUsagesAttribute : Attribute { }
}";

        // Compiles UnityEngine.dll into the workspace.
        public static string Compile(Workspace w) => w.Compile("UnityEngine.dll", Source);
    }
}
