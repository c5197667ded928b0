/*
 * Extends the linker's LinkContext with extra build options, output directory paths,
 * unresolved-reference tracking and several per-run trackers. The constructor builds one
 * ReaderParameters object that the base context and the resolver both use, so every assembly is
 * read with the same resolver and Windows Runtime projections. Load reads an assembly, caches it
 * in the resolver and, the first time that assembly is seen, reads its symbols and sets its
 * default action. Reference resolution goes through AssemblyDependencies instead of the assembly's
 * own reference list. The snapshot paths stay null until SetupSnapshotOutput has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP.Common;
using AlreTro.Diagnostic;
using AlreTro.EngineStripping;
using AlreTro.Modification.Stats;
using AlreTro.Reflection;
using AlreTro.Steps.Diagnostic;
using Unity.MiniProfiling;

namespace AlreTro
{
    // This extends the Mono.Linker.LinkContext to have a wider gamut of configuration options
    // Unfortunatly it is a separate class from the LinkContext in order to keep in sync with upstream
    // Additionally,   the UnityLinkContext manages a "Features" object
    // The Mono.Linker makes available all of their build-in features via the LinkContext
    // (Technically this means they are all static, and so we must replicate that to allow featuers to utilize those)
    // The Features Object however is declared as not required for all features, so we wont bother with it.
    // It was added to keep other classes from having unnessisary knowledge about the rest of this class.
    public class UnityLinkContext : LinkContext, IAssemblyLoader
    {
        /// <summary>
        /// Relative path under the system temp directory, used only when SetupSnapshotOutput gets
        /// no user-defined location.
        /// </summary>
        internal const string DefaultSnapshotDirectoryUnderTemp = "AlreTro//Snapshots";
        public const string DiagnosticsDirectoryName = "AlreTro_Diagnostics";

        public const string ProfileJsonFileName = "profile.json";

        /// <summary>
        /// Keeps the concrete resolver type, so WindowsRuntimeProjections and Load can use it
        /// without casting base.Resolver.
        /// </summary>
        private readonly UnityAssemblyResolver _unityResolver;
        private WindowsRuntimeProjections _windowsRuntimeProjections;
        /// <summary>
        /// Built with the comparer passed to the constructor, so two references that the comparer
        /// judges equal are stored once.
        /// </summary>
        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly AssemblyDependenciesComponent _assemblyDependencies;

        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : this(pipeline, new UnityAssemblyResolver(),  typeComparer, methodComparer)
        {
        }

        /// <summary>
        /// The resolver is both the assembly resolver and the source of the metadata resolver, and
        /// projections are applied on read. The factory passed here creates UnityAnnotationStore
        /// and UnityTracer instances, and the casts in Annotations and Tracer depend on those
        /// types.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) 
            : base(pipeline, resolver, new ReaderParameters
                                       {
                                           AssemblyResolver = resolver,
                                           MetadataResolver = resolver.CreateMetadataResolver(),
                                           ApplyWindowsRuntimeProjections = true
                                       },new UnityUnintializedContextFactory())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);
            // Runs after the base constructor has created ReaderParameters, so assemblies the
            // resolver loads by itself are read with the same settings as those loaded through
            // Load.
            resolver.ReaderParameters = ReaderParameters;
            Features = new Features();
            // The trackers receive this context while the constructor is still running, so only
            // members assigned above this line are set for them.
            ModificationTracker = new ModificationTracker(this);
            EngineStripping = new EngineStrippingContext(this);
            ReflectionTracker = new ReflectionTracker(this);
            PredictableOutputAssemblies = new HashSet<AssemblyDefinition>();
            SweepReports = new List<SweepReport>();
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            get
            {
                // Created on first access and then reused for the rest of the context's life.
                if (_windowsRuntimeProjections == null)
                {
                    _windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver);
                }
                return _windowsRuntimeProjections;
            }
        }

        /// <summary>
        /// Hides the base member with a typed view; the cast throws if the base store is not a
        /// UnityAnnotationStore.
        /// </summary>
        public new UnityAnnotationStore Annotations => (UnityAnnotationStore)base.Annotations;
        public new UnityTracer Tracer => (UnityTracer) base.Tracer;
        public new UnityPipeline Pipeline => (UnityPipeline) base.Pipeline;
        public new UnityAssemblyResolver Resolver => (UnityAssemblyResolver) base.Resolver;
        public NPath[] DescriptorDirectories { get; set; }
        public Features Features { get; private set; }
        public ModificationTracker ModificationTracker { get; private set; }
        public EngineStrippingContext EngineStripping { get; private set; }
        public ReflectionTracker ReflectionTracker { get; private set; }
        public IEnumerable<TypeReference> UnresolvedTypes => _unresolvedTypes;
        public IEnumerable<MethodReference> UnresolvedMethods => _unresolvedMethods;
        public AssemblyDependenciesComponent AssemblyDependencies => _assemblyDependencies;
        public HashSet<AssemblyDefinition> PredictableOutputAssemblies { get; private set; }
        public NPath SnapshotRunRootDirectory { get; private set; }
        /// <summary>
        /// Null whenever SnapshotRunRootDirectory is null, because of the null-conditional Combine.
        /// </summary>
        public NPath SnapshotRunInputDirectory => SnapshotRunRootDirectory?.Combine(CaptureInputSnapshot.DirectoryName);
        public NPath SnapshotRunOutputDirectory => SnapshotRunRootDirectory?.Combine(CaptureOutputSnapshot.DirectoryName);
        public NPath TestBundleRunDirectory => SnapshotRunRootDirectory?.Combine(BuildTestBundle.DirectoryName);
        /// <summary>
        /// Unlike the snapshot paths, this always combines with base.OutputDirectory and has no
        /// null check.
        /// </summary>
        public NPath DiagnosticsOutputDirectory => base.OutputDirectory.ToNPath().Combine(DiagnosticsDirectoryName);
        public NPath ProfilerOutputPath { get; set; }

        public DotnetRuntime DotnetRuntime { get; set; }

        public Unity.IL2CPP.Common.Profiles.RuntimeProfile DotnetProfile { get; set; }

        public Architecture Architecture { get; set; }
        public RuntimePlatform Platform { get; set; }

        public bool EnableEngineModuleStripping { get; set; }
        public bool DisableEngineModuleSupport { get; set; }
        public bool KeepOverloadsOfRequiredByNative { get; set; }
        public bool DisableRequiredByNativeForFieldsAndProperties { get; set; }
        public bool IncludeUnityEngine { get; set; }
        public bool NoSweepMode { get; set; }
        public bool KeepLinkTimeAttributes { get; set; }

        public NPath EngineModulesAssetFile { get; set; }
        public NPath EditorDataFile { get; set; }
        public UnityRootResolutionStrategy UnityRootStrategy { get; set; }
        public HashSet<EngineStrippingFlags> EngineStrippingFlags { get; set; }
        public bool DoNotDeleteAssemblies { get; set; }
        public bool EnablePredictableOutput { get; set; }
        public bool TinyStandardGenerationMode { get; set; }

        public bool EnableImprovedReflection { get; set; }

        internal List<SweepReport> SweepReports { get; private set; }

        public bool EnableDebugger { get; set; }

        /// <summary>
        /// Repeated adds of an equal reference, per the constructor's comparer, leave the set
        /// unchanged.
        /// </summary>
        public void AddUnresolvedType(TypeReference type)
        {
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        /// <summary>
        /// Returns descriptor XML files whose name without extension equals a loaded assembly's
        /// simple name. For example, with Foo.xml and Bar.xml in a directory and only assembly Foo
        /// loaded, only Foo.xml is returned. It returns an empty sequence when no directories are
        /// set.
        /// </summary>
        public IEnumerable<NPath> GetLinkXmlFilesFromDescriptorDirectory()
        {
            if (DescriptorDirectories == null || DescriptorDirectories.Length == 0)
                return Enumerable.Empty<NPath>();

            // A set gives constant-time name lookups and collapses assemblies that share a simple
            // name.
            var assemblyNames = new HashSet<string>(GetAssemblies().Select(asm => asm.Name.Name));

            return DescriptorDirectories.SelectMany(d => d.Files("*.xml")).Where(f => assemblyNames.Contains(f.FileNameWithoutExtension));
        }

        public override ICollection<AssemblyDefinition> ResolveReferences(AssemblyDefinition assembly)
        {
            // References that Resolve cannot find come back as null and are filtered out, so the
            // list can be shorter than the dependency list.
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).Where(a => a != null).ToList();
        }

        /// <summary>
        /// Picks a base location, creates it, then makes an empty per-run directory under it and
        /// stores it as the snapshot root. A null or empty argument selects the temp default.
        /// Otherwise environment variables are expanded and the path is made absolute.
        /// </summary>
        public void SetupSnapshotOutput(string userDefinedOutput)
        {
            NPath outputLocation;
            if (!string.IsNullOrEmpty(userDefinedOutput))
                outputLocation = Environment.ExpandEnvironmentVariables(userDefinedOutput).ToNPath().MakeAbsolute();
            else
                outputLocation = NPath.SystemTemp.Combine(DefaultSnapshotDirectoryUnderTemp);

            outputLocation.EnsureDirectoryExists();
            // GetRandomFileName returns an eight-plus-three name such as "abcdefgh.ijk". Removing
            // the dot leaves an eleven-character suffix, so runs started in the same second still
            // get different directories.
            var randomSuffix = Path.GetRandomFileName().Replace(".", "");
            var runDirectoryName = $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss}-{randomSuffix}";
            // DeleteContents leaves the run directory present but empty and returns that path,
            // which becomes the root for the input, output and test bundle paths.
            SnapshotRunRootDirectory = outputLocation.Combine(runDirectoryName).DeleteContents();
        }

        public bool HasAssembly(string name)
        {
            // Compares simple names with case-sensitive string equality.
            return Annotations.GetAssemblies().Any(n => n.Name.Name == name);
        }

        public override AssemblyDefinition[] GetAssemblies()
        {
            // Copies into a fresh array, so callers cannot change the annotation store's
            // collection through the result.
            ICollection<AssemblyDefinition> assemblies = Annotations.GetAssemblies();
            AssemblyDefinition[] outAssemblies = new AssemblyDefinition[assemblies.Count];
            assemblies.CopyTo(outAssemblies, 0);
            return outAssemblies;
        }

        public AssemblyDefinition Load(string name)
        {
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);
            // The assembly is cached before the first-time check, so the resolver can return it
            // later even when the setup below is skipped.
            _unityResolver.CacheAssembly(assembly);

            // Symbol reading and the default action are applied only when SeenFirstTime reports
            // this assembly as new.
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetDefaultAction(assembly);
            }

            return assembly;
        }

        public void LogMessage()
        {
            // Logs an empty string, which outputs a blank message line.
            LogMessage(string.Empty);
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the context's own Resolve for the
        /// given scope.
        /// </summary>
        AssemblyDefinition IAssemblyLoader.Resolve(IMetadataScope scope)
        {
            return Resolve(scope);
        }
    }
}
