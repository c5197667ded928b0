/*
 * Builds a linker pipeline from command-line options and runs it over a shared link context. The
 * constructor hands the arguments to the static options class and ends the process if that setup
 * fails. Run builds the standard step list and a context with default actions. ParseArguments then
 * reads the options to fill in the context, add or remove steps, pick a logger and start tracing,
 * and only after that are custom steps and the i18n step added and the pipeline processed.
 * RunDriver turns any exception into exit code 1.
 */
namespace AlreTro
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.XPath;
    using NiceIO;
    using AlreTro.EngineStripping;
    using AlreTro.Logging;
    using AlreTro.Modification;
    using AlreTro.Steps;
    using AlreTro.Steps.Diagnostic;
    using AlreTro.Steps.Diagnostic.Reports;
    using AlreTro.Steps.Modification;
    using AlreTro.Steps.Resolution;
    using AlreTro.Steps.Rooting;
    using Unity.MiniProfiling;
    using Mono.Cecil;
    using Mono.Linker;
    using Mono.Linker.Steps;
    using Unity.IL2CPP.Common;

    using Unity.Options;
    using AlreTroOptions = global::AlreTro.LinkerOptions;

    /// <summary>
    /// Keeps the comparers that every link context it creates receives, and the raw arguments
    /// passed to the report and test-bundle steps.
    /// </summary>
    public class UnityDriver : Driver
    {
        const string LinkerName = "Unity CIL Linker";
        readonly IEqualityComparer<TypeReference> _typeComparer;
        readonly IEqualityComparer<MethodReference> _methodComparer;
        /// <summary>
        /// Assigned only in the one-argument constructor, after the chained constructor has run;
        /// with the three-argument constructor it stays null when GetStandardPipeline passes it on.
        /// </summary>
        readonly string[] _originalArguments;

        /// <summary>
        /// Uses the default type and method comparers.
        /// </summary>
        public UnityDriver(string[] args)
            : this(args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
        {
            _originalArguments = args;
        }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(args)
        {
            // Every later read of AlreTroOptions depends on this call. On failure the process
            // exits with code 1 before the comparers are stored.
            if (!AlreTroOptions.InitAndSetup(args))
            {
                Environment.Exit(1);
            }

            _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        /// <summary>
        /// Returns 0 on success and 1 after printing any exception. Usage and Version bypass this
        /// and end the process themselves through Environment.Exit.
        /// </summary>
        public int RunDriver()
        {
            try
            {
                RunDriverWithoutErrorHandling();
            }
            catch (Exception exception)
            {
                Console.WriteLine("Fatal error in " + LinkerName);
                Console.WriteLine(exception);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Lets exceptions propagate to the caller. The exit pause runs whether or not Run throws.
        /// </summary>
        public void RunDriverWithoutErrorHandling()
        {
            try
            {
                Pauser.StartupPauseIfEnabled();
                Run();
            }
            finally
            {
                Pauser.ExitPauseIfEnabled();
            }
        }

        void Run()
        {
            var p = GetStandardPipeline();

            using (var context = GetDefaultContext(p))
            {
                try
                {
                    // Custom step names are only collected while parsing and turned into steps
                    // after parsing is complete.
                    var custom_steps = new ArrayList();
                    ParseArguments(p, context, custom_steps, out var i18n);

                    // ProfilerOutputPath is set during parsing only when profiling or reporting is
                    // enabled.
                    using (MiniProfiler.Capture(context.ProfilerOutputPath, "AlreTro.exe"))
                    {
                        foreach (var step in custom_steps)
                            AddCustomStep(p, (string)step);

                        // The i18n set comes from parsing and defaults to All when no I18n option
                        // is given.
                        p.AddRootMarkingStepAfterLoadReferences(new LoadI18nAssemblies(i18n));
                        try
                        {
                            p.Process(context);
                        }
                        finally
                        {
                            // The tracer is finished whether or not processing throws.
                            context.Tracer.Finish();
                        }
                    }
                }
                finally
                {
                    // The profile is copied into the snapshot's diagnostics folder only when
                    // snapshots are enabled and a profile path exists. This also runs if parsing
                    // itself throws.
                    if (context.SnapshotRunOutputDirectory != null && context.ProfilerOutputPath != null)
                        context.ProfilerOutputPath.Copy(context.SnapshotRunOutputDirectory.Combine(UnityLinkContext.DiagnosticsDirectoryName, context.ProfilerOutputPath.FileName));
                }
            }
        }

        /// <summary>
        /// Reads the already-initialised static options and writes them into the context and the
        /// pipeline. Some steps are placed relative to steps that GetStandardPipeline must already
        /// contain.
        /// </summary>
        void ParseArguments(UnityPipeline p, UnityLinkContext context, ArrayList custom_steps, out I18nAssemblies assemblies)
        {
            assemblies = I18nAssemblies.All;
            // Becomes true once any root source is given; if it is still false near the end, Usage
            // ends the process.
            var add_unity_resolver = false;

            if (AlreTroOptions.Version)
                Version();

            context.Features.PopulateFromOptions();

            if (AlreTroOptions.SearchDirectory != null)
                foreach (var dir in AlreTroOptions.SearchDirectory)
                    context.Resolver.AddSearchDirectory(dir.MakeAbsolute().ToString());

            if (AlreTroOptions.DescriptorDirectory != null)
                context.DescriptorDirectories = AlreTroOptions.DescriptorDirectory.Select(path => path.MakeAbsolute()).ToArray();

            if (AlreTroOptions.Out != null)
                context.OutputDirectory = AlreTroOptions.Out.MakeAbsolute().ToString();

            // Clears earlier diagnostics before the report file below is created inside that
            // directory.
            context.DiagnosticsOutputDirectory.DeleteIfExists();

            context.CoreAction = AlreTroOptions.CoreAction;
            context.UserAction = AlreTroOptions.UserAction;

            // Values come in pairs of action name and assembly name, parsed case-insensitively.
            // For example, ["link", "Foo"] sets Actions["Foo"] to Link. An odd-length array fails
            // on its last pair, and an unknown action name makes Enum.Parse throw.
            if (AlreTroOptions.AdditionalAction != null)
                for (var i = 0; i < AlreTroOptions.AdditionalAction.Length; i += 2)
                {
                    var action = (AssemblyAction)Enum.Parse(typeof(AssemblyAction), AlreTroOptions.AdditionalAction[i], true);
                    context.Actions[AlreTroOptions.AdditionalAction[i + 1]] = action;
                }

            if (AlreTroOptions.CustomStep != null)
                foreach (var step in AlreTroOptions.CustomStep)
                    custom_steps.Add(step);

            if (AlreTroOptions.IncludeLinkXml != null)
            {
                // Duplicate link.xml paths are collapsed so each file gets only one step; the
                // assembly lists below are not deduplicated.
                foreach (NPath linkXmlFile in AlreTroOptions.IncludeLinkXml.Distinct())
                    p.AddRootMarkingStepBeforeLoadReferences(new UnityResolveFromXmlStep(linkXmlFile));
                add_unity_resolver = true;
            }
            if (AlreTroOptions.IncludeAssembly != null)
            {
                foreach (var assemblyPath in AlreTroOptions.IncludeAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(assemblyPath));
                add_unity_resolver = true;
            }

            if (AlreTroOptions.IncludePublicAssembly != null)
            {
                foreach (var assemblyPath in AlreTroOptions.IncludePublicAssembly)
                    p.AddRootMarkingStepBeforeLoadReferences(new ResolveFromAssemblyStep(assemblyPath, ResolveFromAssemblyStep.RootVisibility.PublicAndFamily));
                add_unity_resolver = true;
            }

            if (AlreTroOptions.IncludeXApi != null)
            {
                // Each XApi file is loaded into an XPathDocument here, during parsing, rather than
                // when the step runs.
                foreach (var xapiFile in AlreTroOptions.IncludeXApi)
                    p.AddResolutionStep(new ResolveFromXApiStep(new XPathDocument(xapiFile)));
                add_unity_resolver = true;
            }

            // Counts as a root source even though no step is added here; it is handed to the roots
            // step below.
            if (AlreTroOptions.IncludeUnityRootAssembly != null)
                add_unity_resolver = true;

            if (AlreTroOptions.IncludeDirectory != null)
            {
                foreach (var directory in AlreTroOptions.IncludeDirectory.Distinct())
                    p.AddResolutionStep(new ResolveAssemblyDirectoryStep(directory));
            }

            // This step is always added, even when IncludeUnityRootAssembly is null.
            p.AddResolutionStep(new SetupAndRegisterUnityRootsSteps(AlreTroOptions.IncludeUnityRootAssembly));
            if (!string.IsNullOrEmpty(AlreTroOptions.I18n))
                assemblies = ParseI18n(AlreTroOptions.I18n);

            // Calendars are preserved unless i18n is None. The step is placed after
            // PreserveDependencyLookupStep, so that step must stay in the standard pipeline.
            if (assemblies != I18nAssemblies.None)
                p.AddStepAfter(typeof(PreserveDependencyLookupStep), new PreserveCalendarsStep(assemblies));

            if (AlreTroOptions.Parameter != null)
                throw new NotImplementedException("Support for " + OptionsFormatter.NameFor<LinkerOptions>("Parameter") + " is not implemented yet");

            context.LinkSymbols = AlreTroOptions.LinkSymbols;
            context.DeterministicOutput = AlreTroOptions.DeterministicMvid;
            context.KeepMembersForDebugger = AlreTroOptions.KeepDebugMembers;
            context.KeepTypeForwarderOnlyAssemblies = AlreTroOptions.KeepFacades;
            context.AddReflectionAnnotations = AlreTroOptions.ExplicitReflection;
            context.KeepDependencyAttributes = AlreTroOptions.KeepDepAttributes;
            context.StripResources = !AlreTroOptions.DisableStripResources;

            // The optional steps below are present by default in the standard pipeline and are
            // removed unless their option enables them.
            if (!AlreTroOptions.NewMvid)
                p.RemoveStep(typeof(RegenerateGuidStep));

            if (AlreTroOptions.DisableEmbeddedLinkXml)
                p.RemoveStep(typeof(UnityBlacklistStep));

            if (!AlreTroOptions.EnableSnapshot)
            {
                p.RemoveStep(typeof(CaptureInputSnapshot));
                p.RemoveStep(typeof(CaptureOutputSnapshot));
            }
            else
                context.SetupSnapshotOutput(AlreTroOptions.SnapshotOut);

            if (!AlreTroOptions.BuildTestBundle)
                p.RemoveStep(typeof(BuildTestBundle));

            if (!AlreTroOptions.EnableIldump)
                p.RemoveStep(typeof(ProcessSnapshots));

            if (AlreTroOptions.EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging))
                p.AddRootMarkingStepBeforeLoadReferences(new ResolveForDebuggerStep());

            // Usage prints help and exits with code 1, so parsing never continues without a root
            // source.
            if (!add_unity_resolver)
                Usage("No resolver was created (use " +
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeLinkXml") + ", " +
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeAssembly") + " or " +
                    OptionsFormatter.NameFor<LinkerOptions>("IncludeXApi") + ")");

            if (AlreTroOptions.DependenciesFile != null)
                context.Tracer.DependenciesFileName = AlreTroOptions.DependenciesFile;

            if (AlreTroOptions.EnableReport)
            {
                // We want to write the dependencies file inside the diagnostics output directory.
                // So we have to build the full path here, as Tracer.DependenciesFileName only supports relative paths.
                var dependenciesFileName = AlreTroOptions.DependenciesFile ?? "linkreport.xml.gz";

                NPath fullDependenciesFilePath;

                // We can't use NPath.Combine(relativeDependenciesFileName) here, because if 'relativeDependenciesFileName'
                // is a path that's also rooted, it will return 'relativeDependenciesFileName' instead of
                // [InputDirectory/relativeDependenciesFileName] (at least on Windows), which isn't what we want.
                if (Path.IsPathRooted(dependenciesFileName))
                    fullDependenciesFilePath = dependenciesFileName.ToNPath();
                else
                    fullDependenciesFilePath = context.DiagnosticsOutputDirectory.Combine(dependenciesFileName);

                // The parent folder is created and any old report removed before the tracer starts
                // writing. For example, the default name becomes
                // DiagnosticsOutputDirectory/linkreport.xml.gz, while a rooted name is used
                // unchanged.
                fullDependenciesFilePath.EnsureParentDirectoryExists();
                fullDependenciesFilePath.DeleteIfExists();

                context.Tracer.Start(fullDependenciesFilePath);
            }

            if (AlreTroOptions.EnableProfiling || AlreTroOptions.EnableReport)
                context.ProfilerOutputPath = context.DiagnosticsOutputDirectory.Combine(UnityLinkContext.ProfileJsonFileName);

            context.DotnetRuntime = AlreTroOptions.Dotnetruntime;
            context.Architecture = AlreTroOptions.Architecture;
            context.Platform = AlreTroOptions.Platform;
            context.EnableEngineModuleStripping = AlreTroOptions.EnableEngineModuleStripping;
            context.DisableEngineModuleSupport = AlreTroOptions.DisableEngineModuleSupport;
            context.KeepOverloadsOfRequiredByNative = AlreTroOptions.KeepOverloadsOfRequiredByNative;
            context.DisableRequiredByNativeForFieldsAndProperties = AlreTroOptions.DisableRequiredByNativeForFieldsAndProperties;
            context.IncludeUnityEngine = AlreTroOptions.IncludeUnityEngine;
            context.NoSweepMode = AlreTroOptions.NoSweep;
            context.KeepLinkTimeAttributes = AlreTroOptions.KeepLinkTimeAttributes;
            context.UnityRootStrategy = AlreTroOptions.UnityRootStrategy;
            // A missing option becomes an empty set, so later code never receives null.
            context.EngineStrippingFlags = AlreTroOptions.EngineStrippingFlag == null ? new HashSet<EngineStrippingFlags>() : new HashSet<EngineStrippingFlags>(AlreTroOptions.EngineStrippingFlag);
            context.EngineModulesAssetFile = AlreTroOptions.EngineModulesAssetFile;
            context.EditorDataFile = AlreTroOptions.EditorDataFile;
            context.DoNotDeleteAssemblies = AlreTroOptions.DoNotDeleteAssemblies;
            context.DisabledOptimizations = AlreTroOptions.DisableOptimization;
            // Enabling wins over disabling. For example, disabling A|B while enabling B leaves
            // only A disabled.
            context.DisabledOptimizations &= ~AlreTroOptions.EnableOptimization;
            context.EnablePredictableOutput = AlreTroOptions.EnablePredictableOutput;
            context.TinyStandardGenerationMode = AlreTroOptions.TinyStandardGenMode;
            context.EnableImprovedReflection = AlreTroOptions.EnableImprovedReflection;

            if (AlreTroOptions.DumpDependencies)
                context.Tracer.Start();

            if (AlreTroOptions.ReducedTracing)
                context.EnableReducedTracing = true;

            if (AlreTroOptions.UsedAttrsOnly)
                context.KeepUsedAttributeTypesOnly = true;

            if (AlreTroOptions.StripSecurity)
                p.AddStepBeforeMarking(new RemoveSecurityStep());

            context.Resolver.IgnoreUnresolved = AlreTroOptions.SkipUnresolved;

            context.DotnetProfile = AlreTroOptions.Dotnetprofile;

            // Removes the resolver's default "." and "bin" search directories.
            if (AlreTroOptions.NoDefaultSearchDirs)
            {
                context.Resolver.RemoveSearchDirectory(".");
                context.Resolver.RemoveSearchDirectory("bin");
            }

            // Runs after all the settings above because the choice of logger depends on
            // EnableReport and UseEditorOptions.
            SetupLogger(context);

            if (AlreTroOptions.DisablePreserveFeature != null)
            {
                context.ExcludedFeatures = AlreTroOptions.DisablePreserveFeature.ToArray();
                // The feature-removal step is added only when sweeping is on, although the
                // excluded features are recorded on the context either way.
                if (!AlreTroOptions.NoSweep)
                {
                    p.AddStepBeforeMarking(new RemoveFeaturesStep
                    {
                        FeatureCOM = context.ExcludedFeatures.Contains("com"),
                        FeatureETW = context.ExcludedFeatures.Contains("etw")
                    });
                }
            }

            // The modification pipeline is built from context values already set above, including
            // Platform and Architecture.
            if (context.Features.AnyEnabled)
            {
                p.AddStepBeforeMarking(new ModificationStep(CreateModificationPipeline(context)));
            }

            context.EnableDebugger = AlreTroOptions.EnableDebugger;
        }

        /// <summary>
        /// Logger priority is report first, then editor options (high-importance messages only),
        /// then plain console. Message logging is switched on in every case.
        /// </summary>
        static void SetupLogger(UnityLinkContext context)
        {
            if (AlreTroOptions.EnableReport)
                context.Logger = new DiagnosticLogger(context);
            else if (AlreTroOptions.UseEditorOptions)
                context.Logger = new FilteredLogger(Mono.Linker.MessageImportance.High);
            else
                context.Logger = new ConsoleLogger();

            context.LogMessages = true;
        }

        /// <summary>
        /// Appends each enabled rewrite in a fixed order. Platform and architecture fixing are also
        /// skipped when the context has no platform or architecture.
        /// </summary>
        ModificationPipeline CreateModificationPipeline(UnityLinkContext context)
        {
            var pipeline = new ModificationPipeline();

            if (context.Features.IsEnabledForAny(Feature.PlatformFixing) && context.Platform != null)
                pipeline.AppendStep(new PlatformFixingStep());

            if (context.Features.IsEnabledForAny(Feature.ArchitectureFixing) && context.Architecture != null)
                pipeline.AppendStep(new ArchitectureFixingStep());

            if (context.Features.IsEnabledForAny(Feature.EmptyNonReturningMethodRemoval))
                pipeline.AppendStep(new RemoveNonReturningEmptyCallsStep());

            if (context.Features.IsEnabledForAny(Feature.Inlining))
                pipeline.AppendStep(new InlineDeterminableCallsStep());

            if (context.Features.IsEnabledForAny(Feature.InlineGetters))
                pipeline.AppendStep(new InlineGettersStep());

            if (context.Features.IsEnabledForAny(Feature.InlineSetters))
                pipeline.AppendStep(new InlineSettersStep());

            if (context.Features.IsEnabledForAny(Feature.ConstantCompareReduction))
                pipeline.AppendStep(new ConstantCompareReductionStep());

            if (context.Features.IsEnabledForAny(Feature.UnreachableBranchRemoval))
                pipeline.AppendStep(new UnreachableBranchRemovalStep());

            if (context.Features.IsEnabledForAny(Feature.CleanupStrandedUnusedStores))
                pipeline.AppendStep(new CleanupStrandedUnusedStoresStep());

            if (context.Features.IsEnabledForAny(Feature.CleanupEmptyBranches))
                pipeline.AppendStep(new CleanupEmptyBranchesStep());

            if (context.Features.IsEnabledForAny(Feature.CleanupUnusedLocals))
                pipeline.AppendStep(new CleanupUnusedLocalsStep());

            if (context.Features.IsEnabledForAny(Feature.EmptyScopeRemoval))
                pipeline.AppendStep(new EmptyScopeRemovalStep());

            return pipeline;
        }

        /// <summary>
        /// Defines the order in which steps run. ParseArguments removes steps by type and inserts
        /// others around LoadReferencesStep, PreserveDependencyLookupStep and the marking stage, so
        /// renaming or dropping steps here changes where those options take effect.
        /// </summary>
        UnityPipeline GetStandardPipeline()
        {
            var p = new UnityPipeline();

            p.AppendStep(new SetupAndRegisterUnityEngineSteps());
            p.AppendStep(new WindowsRuntimeSupportStep());
            p.AppendStep(new LoadReferencesStep());
            p.AppendStep(new ResolveFromDescriptorsStep());
            p.AppendStep(new UnityBlacklistStep());
            p.AppendStep(new PreserveDependencyLookupStep());
            p.AppendStep(new EarlyReportGenerationStep(_originalArguments));
            p.AppendStep(new CaptureInputSnapshot());
            p.AppendStep(new BuildTestBundle(_originalArguments));
            p.AppendStep(new ResolveTestsStep());
            p.AppendStep(new ResolveFromPreserveAttribute());
            p.AppendStep(new TypeMapStep());
            p.AppendStep(new BeforeMarkReportGenerationStep());
            p.AppendStep(new UnityMarkStep());
            p.AppendStep(new UnitySweepStep());
            p.AppendStep(new UnityCodeRewriterStep());
            p.AppendStep(new CleanStep());
            p.AppendStep(new StubifyStep());
            p.AppendStep(new AddUnresolvedStubsStep());
            p.AppendStep(new RegenerateGuidStep());
            p.AppendStep(new UnityOutputStep());
            p.AppendStep(new LinkerToEditorDataGenerationStep());
            p.AppendStep(new ReportGenerationStep());
            p.AppendStep(new CaptureOutputSnapshot());
            p.AppendStep(new ProcessSnapshots());

            return p;
        }

        /// <summary>
        /// CoreAction and UserAction are always overwritten by ParseArguments. OutputDirectory
        /// keeps "output" unless Out is given.
        /// </summary>
        UnityLinkContext GetDefaultContext(Pipeline pipeline)
        {
            return new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
            {
                CoreAction = AssemblyAction.Skip,
                UserAction = AssemblyAction.Link,
                OutputDirectory = "output"
            };
        }
        
        /// <summary>
        /// Prints the linker name, the error if any and the option help, then ends the process with
        /// code 1.
        /// </summary>
        static void Usage(string msg)
        {
            Console.WriteLine(LinkerName);
            if (msg != null)
                Console.WriteLine("Error: " + msg);

            OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
            Environment.Exit(1);
        }

        /// <summary>
        /// Prints the version of the executing assembly, then exits with code 1 like an error.
        /// </summary>
        static void Version()
        {
            Console.WriteLine("{0} Version {1}", LinkerName, Assembly.GetExecutingAssembly().GetName().Version);
            Environment.Exit(1);
        }
    }
}
