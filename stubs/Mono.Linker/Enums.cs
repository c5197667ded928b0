// Stands in for Mono.Linker's enums, logger interface and small annotation records.
using System;
using Mono.Cecil;

namespace Mono.Linker
{
    public enum AssemblyAction
    {
        Skip,
        Copy,
        CopyUsed,
        Link,
        Delete,
        Save
    }

    public enum MethodAction
    {
        Nothing,
        ForceParse
    }

    public enum TypePreserve
    {
        Nothing,
        All,
        Fields,
        Methods
    }

    public enum MessageImportance
    {
        High,
        Normal,
        Low
    }

    [Flags]
    public enum CodeOptimizations
    {
        BeforeFieldInit = 1,
        UnreachableBodies = 2
    }

    [Flags]
    public enum I18nAssemblies
    {
        None = 0,
        CJK = 1,
        MidEast = 2,
        Other = 4,
        Rare = 8,
        West = 16,
        All = CJK | MidEast | Other | Rare | West
    }

    public interface ILogger
    {
        void LogMessage(MessageImportance importance, string message, params object[] values);
    }

    public class OverrideInformation
    {
        public OverrideInformation(MethodDefinition @override)
        {
            Override = @override;
        }

        public MethodDefinition Override { get; }
    }

    public class KnownMembers
    {
        public MethodReference NotSupportedExceptionCtorString { get; set; }
    }

    public abstract class UnintializedContextFactory
    {
        public abstract AnnotationStore CreateAnnotationStore(LinkContext context);

        public abstract Tracer CreateTracer(LinkContext context);
    }

    public static class MethodDefinitionExtensions
    {
        public static bool IsFinalizer(this MethodDefinition method)
        {
            return method.Name == "Finalize" && method.IsVirtual && !method.HasParameters && method.ReturnType.MetadataType == MetadataType.Void;
        }

        public static bool IsDefaultConstructor(this MethodDefinition method)
        {
            return method.IsConstructor && !method.IsStatic && !method.HasParameters;
        }
    }
}
