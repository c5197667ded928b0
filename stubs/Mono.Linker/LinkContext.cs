// Stands in for Mono.Linker's LinkContext: the settings of a link run and the assemblies it has loaded.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace Mono.Linker
{
    public abstract class LinkContext : IDisposable
    {
        public LinkContext(Pipeline pipeline, AssemblyResolver resolver, ReaderParameters readerParameters, UnintializedContextFactory factory)
        {
            Pipeline = pipeline;
            Resolver = resolver;
            ReaderParameters = readerParameters;
            Actions = new Dictionary<string, AssemblyAction>(StringComparer.OrdinalIgnoreCase);
            MarkedKnownMembers = new KnownMembers();
            Annotations = factory.CreateAnnotationStore(this);
            Tracer = factory.CreateTracer(this);
        }

        public Pipeline Pipeline { get; }
        public AnnotationStore Annotations { get; }
        public Tracer Tracer { get; }
        public AssemblyResolver Resolver { get; }
        public ReaderParameters ReaderParameters { get; }
        public string OutputDirectory { get; set; }
        public AssemblyAction CoreAction { get; set; }
        public AssemblyAction UserAction { get; set; }
        public IDictionary<string, AssemblyAction> Actions { get; }
        public bool LinkSymbols { get; set; }
        public bool DeterministicOutput { get; set; }
        public bool KeepMembersForDebugger { get; set; }
        public bool KeepTypeForwarderOnlyAssemblies { get; set; }
        public bool AddReflectionAnnotations { get; set; }
        public bool KeepDependencyAttributes { get; set; }
        public bool StripResources { get; set; }
        public bool EnableReducedTracing { get; set; }
        public bool KeepUsedAttributeTypesOnly { get; set; }
        public bool LogMessages { get; set; }
        public ILogger Logger { get; set; }
        public CodeOptimizations DisabledOptimizations { get; set; }
        public string[] ExcludedFeatures { get; set; }
        public KnownMembers MarkedKnownMembers { get; }

        public bool IsOptimizationEnabled(CodeOptimizations optimization)
        {
            return (DisabledOptimizations & optimization) == 0;
        }

        public abstract AssemblyDefinition[] GetAssemblies();

        public abstract ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly);

        // A path to an existing file is loaded; anything else is taken as an assembly name.
        public AssemblyDefinition Resolve(string fileOrName)
        {
            if (!File.Exists(fileOrName))
                return Resolve(AssemblyNameReference.Parse(fileOrName));

            var assembly = Resolver.CacheAssembly(AssemblyDefinition.ReadAssembly(Path.GetFullPath(fileOrName), ReaderParameters));
            Register(assembly);
            return assembly;
        }

        public AssemblyDefinition Resolve(IMetadataScope scope)
        {
            if (scope is ModuleDefinition module)
                return Register(module.Assembly);

            var reference = scope as AssemblyNameReference ?? new AssemblyNameReference(scope.Name, new Version());
            AssemblyDefinition assembly;
            try
            {
                assembly = Resolver.Resolve(reference, ReaderParameters);
            }
            catch (AssemblyResolutionException) when (Resolver.IgnoreUnresolved)
            {
                return null;
            }
            if (assembly == null && !Resolver.IgnoreUnresolved)
                throw new AssemblyResolutionException(reference);
            return assembly == null ? null : Register(assembly);
        }

        AssemblyDefinition Register(AssemblyDefinition assembly)
        {
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
                // What it references is registered now too: an assembly reached later through Cecil's own resolution
                // (possibly from the parallel modification step) would otherwise have no action. Each by its reference,
                // which tells a Windows Runtime one (.winmd) from the others.
                foreach (var module in assembly.Modules)
                {
                    foreach (var reference in module.AssemblyReferences)
                        Resolve(reference);
                }
            }
            return assembly;
        }

        protected bool SeenFirstTime(AssemblyDefinition assembly)
        {
            return !Annotations.HasAction(assembly);
        }

        public void SafeReadSymbols(AssemblyDefinition assembly)
        {
            if (!LinkSymbols)
                return;
            foreach (var module in assembly.Modules)
            {
                if (module.HasSymbols)
                    continue;
                try
                {
                    module.ReadSymbols();
                }
                catch (Exception)
                {
                    // An assembly without readable symbols is linked without them.
                }
            }
        }

        protected void SetDefaultAction(AssemblyDefinition assembly)
        {
            if (!Actions.TryGetValue(assembly.Name.Name, out var action))
                action = IsCoreAssembly(assembly.Name.Name) ? CoreAction : UserAction;
            SetAction(assembly, action);
        }

        public static bool IsCoreAssembly(string name)
        {
            return name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.", StringComparison.Ordinal)
                || name.StartsWith("Mono.", StringComparison.Ordinal) || name.StartsWith("Microsoft.", StringComparison.Ordinal);
        }

        public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
        {
            Annotations.SetAction(assembly, action);
        }

        // "Namespace.Type, Assembly"; nested types as "Outer+Inner" or "Outer/Inner". Null when not found.
        public TypeDefinition GetType(string fullName)
        {
            var comma = fullName.IndexOf(',');
            if (comma < 0)
                return null;
            AssemblyDefinition assembly;
            try
            {
                assembly = Resolve(AssemblyNameReference.Parse(fullName.Substring(comma + 1).Trim()));
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
            return assembly?.MainModule.GetType(fullName.Substring(0, comma).Trim().Replace('/', '+'), true) as TypeDefinition;
        }

        public void LogMessage(string message)
        {
            LogMessage(MessageImportance.Normal, message);
        }

        public void LogMessage(MessageImportance importance, string message)
        {
            if (LogMessages && Logger != null)
                Logger.LogMessage(importance, message);
        }

        public void Dispose()
        {
            Resolver.Dispose();
        }
    }
}
