/*
 * Holds the linker's command-line settings as static fields that OptionsParser fills from the
 * arguments, then derives more settings from preset modes. InitAndSetup is the entry point: it
 * resets the fields, shows help or reports unknown arguments and returns false, rejects the
 * retired G, B and T values, and validates option combinations. It then applies the editor, dots,
 * profile, predictable-output and standard-gen-mode presets in that fixed order. Later steps read
 * fields that earlier ones write; for example, the dots preset turns on EnablePredictableOutput,
 * which the following step then acts on. All state is static and shared, so each InitAndSetup call
 * replaces the previous run's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using AlreTro.EngineStripping;
using Unity.Options;

namespace AlreTro
{
    [ProgramOptions]
    public sealed class LinkerOptions
    {
        /// <summary>
        /// Null unless given; SetupOtherArgumentsBasedOnProfile creates the list when needed and
        /// appends the profile's search directories after any the user supplied.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for assemblies")]
        [OptionAlias("d")]
        public static List<NPath> SearchDirectory;

        /// <summary>
        /// Null unless given; when profile descriptors are included, the profile setup step creates
        /// the list if needed and appends the profile's descriptor directories after any user
        /// entries.
        /// </summary>
        [HelpDetails("Add a directory where the linker will look for descriptor files")]
        [OptionAlias("f")]
        public static List<NPath> DescriptorDirectory;

        [HelpDetails("Specify the output directory, default to `output'")]
        [OptionAlias("o")]
        public static NPath Out;

        /// <summary>
        /// Defaults to Skip in SetToDefaults, but the editor and dots presets force it to Link
        /// through SetupOtherArgumentsCommon, ignoring any value passed on the command line.
        /// </summary>
        [HelpDetails("Action on the core assemblies, skip, copy or link, default to skip")]
        [OptionAlias("c")]
        public static Mono.Linker.AssemblyAction CoreAction;

        [HelpDetails("Action on the user assemblies, skip, copy or link, default to link")]
        [OptionAlias("u")]
        public static Mono.Linker.AssemblyAction UserAction;

        [HelpDetails("Action per assembly")]
        [OptionAlias("p")]
        public static string[] AdditionalAction;

        [HelpDetails("Add a new step to the pipeline.")]
        [OptionAlias("s")]
        public static string[] CustomStep;

        [HelpDetails("Link from an XML descriptor")]
        [OptionAlias("x")]
        public static List<NPath> IncludeLinkXml;

        [HelpDetails("Link from a list of assemblies")]
        [OptionAlias("a")]
        public static NPath[] IncludeAssembly;

        [HelpDetails("Link public and family members from a list of assemblies")]
        [OptionAlias("r")]
        public static NPath[] IncludePublicAssembly;

        [HelpDetails("Assemblies in the directory will be processed for roots")]
        public static NPath[] IncludeDirectory;

        [HelpDetails("Link from an mono-api-info descriptor")]
        [OptionAlias("i")]
        public static string[] IncludeXApi;

        /// <summary>
        /// The presets replace a null or empty value with "none" and keep any other value. In dots
        /// mode with the UnityTiny profile, validation rejects values other than "none", and the
        /// preset then forces "none".
        /// </summary>
        [HelpDetails(
            "List of i18n assemblies to copy to the output directory.  Separated with a comma: none,all,cjk,mideast,other,rare,west.  Default is all")]
        [OptionAlias("l")]
        public static string I18n;

        /// <summary>
        /// Selects the preset branch in the editor and dots setup; defaults to Conservative. The
        /// editor preset throws NotSupportedException for any value other than Conservative,
        /// Aggressive or Experimental.
        /// </summary>
        [HelpDetails("How conservative or aggressive to be")] public static RuleSet RuleSet;

        [HideFromHelp]
        [OptionAlias("m")]
        public static string[] Parameter;

        [HelpDetails("Enables generation of debug symbols for each linked module")]
        public static bool LinkSymbols;

        /// <summary>
        /// Set to true by SetupKeepDebugMembersIfAppropriate when the editor flags allow debugging
        /// or mark a development build; presets never set it back to false.
        /// </summary>
        [HelpDetails(
            "Enables preservation of members used via debugging attributes such as DebuggerDisplayAttribute")]
        public static bool KeepDebugMembers;

        [HelpDetails("Create a new unique guid for each linked module")]
        public static bool NewMvid;

        [HelpDetails("The new unique guid for each linked module will be deterministic")]
        [OptionAlias("deterministic")]
        public static bool DeterministicMvid;

        [HelpDetails("Facade assemblies will not be linked away")]
        public static bool KeepFacades;

        [HelpDetails("Disable processing of link xml files embedded in the assemblies being processed")]
        public static bool DisableEmbeddedLinkXml;

        [HelpDetails("Print the version number")]
        [OptionAlias("v")]
        public static bool Version;

        /// <summary>
        /// A non-empty value in this field, or in B or T, makes BlockLegacyOptionsIfUsed throw an
        /// ArgumentException that names the replacement option.
        /// </summary>
        [HideFromHelp] public static string G;
        [HideFromHelp] public static string B;
        [HideFromHelp] public static string T;
        [HelpDetails("Enables generation of a preservation report.")]
        public static bool EnableReport;

        [HelpDetails(
            "Enables the reduced tracing feature.  This will result in less verbose tracing output")]
        public static bool ReducedTracing;

        [HelpDetails(
            "Specify the dependencies file path, if unset the default path is used: <output directory>/linker-dependencies.xml.gz")]
        public static string DependenciesFile;

        [HideFromHelp]
        public static bool DumpDependencies;

        [HelpDetails(
            "A copy of the inputs to and outputs of the linker will be copied into a unique directory under --snapshot-out")]
        public static bool EnableSnapshot;

        [HelpDetails(
            "The directory where snapshots should be placed.  Defaults to %TEMP%\\AlreTro//Snapshots")]
        public static string SnapshotOut;

        [HelpDetails(
            "Creates a directory with all inputs needed to create a precompiled code size or performance test.  Requires --enable-snapshot")]
        public static bool BuildTestBundle;

        [HelpDetails(
            "AlreTro will pause at start up until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnablePause;

        [HelpDetails(
            "AlreTro will pause before exiting until the DeleteToResume.txt file in the output directory is deleted")]
        public static bool EnableExitPause;

        [HelpDetails(
            "Attributes on types, methods, etc will be removed if the attribute type is not used")]
        public static bool UsedAttrsOnly;

        [HelpDetails("Keep attributes used for manual dependency tracking. Defaults to false")]
        public static bool KeepDepAttributes;

        [HelpDetails(
            "Enables performance profiling  A profile.json file will be generated in the output directory")]
        public static bool EnableProfiling;

        [HelpDetails(
            "In linked assemblies, attributes on assemblies, types, and methods related to security will be removed")]
        public static bool StripSecurity;

        [HelpDetails("Disables stripping of embedded link xml resources after they have been processed")]
        public static bool DisableStripResources;

        [HideFromHelp] public static bool SkipUnresolved;

        [HelpDetails("The class library profile to link against")]
        public static RuntimeProfile Dotnetprofile;

        [HelpDetails(
            "The runtime the code will be ran on.  `il2cpp` or `mono`")]
        public static DotnetRuntime Dotnetruntime;

        [HelpDetails("The target architecture")]
        public static Architecture Architecture;

        [HelpDetails("The platform being targeted")]
        public static RuntimePlatform Platform;

        [HelpDetails("Enables searching of the profile directories for assemblies")]
        public static bool IncludeProfileSearchDirs = false;

        [HelpDetails("Enables inclusion of linker descriptors for the specified dotnetprofile")]
        public static bool IncludeProfileDescriptors = false;

        [HelpDetails("Removes the default search directories of `.` and `bin`")]
        public static bool NoDefaultSearchDirs = false;

        [HelpDetails("Enables the same set of options that the unity editor would use")]
        public static bool UseEditorOptions;

        [HelpDetails("Enables the same set of options that are used by dots")]
        public static bool UseDotsOptions = false;

        [HelpDetails("Disables output to stdout")]
        public static bool Silent = false;

        /// <summary>
        /// Presets append feature names to this list after any user entries without removing
        /// duplicates, so a name the user already passed may appear twice.
        /// </summary>
        [HelpDetails(
            "Disables processing of elements in link xml files tagged with the specified `feature` attribute")]
        public static List<string> DisablePreserveFeature;

        /// <summary>
        /// Filled only by the dots preset under the Experimental rule set; the editor preset uses
        /// EnableFeatureForCore instead.
        /// </summary>
        [HideFromHelp] public static List<Feature> EnableFeature;

        /// <summary>
        /// The editor preset creates this list if it is null and appends its feature set to it
        /// under the Experimental rule set.
        /// </summary>
        [HideFromHelp] public static List<Feature> EnableFeatureForCore;

        [HideFromHelp] public static List<Feature> EnableFeatureForUser;

        [HideFromHelp] public static List<Feature> EnableFeatureForUnity;

        [HideFromHelp] public static bool SkipModificationExceptions = false;

        [HelpDetails("Allows visibility changes in order to make modifications")]
        public static bool AllowVisibilityChanges = false;

        /// <summary>
        /// A flags value; SetupKeepDebugMembersIfAppropriate checks it for AllowDebugging or
        /// Development.
        /// </summary>
        [HelpDetails("Used to pass along bool settings from UnityEditor's `EditorUserBuildSettings`")]
        public static EditorSettingsFlags EditorSettingsFlag;

        [HelpDetails("Enables removal of entire unused UnityEngine modules")]
        public static bool EnableEngineModuleStripping = false;

        public static bool DisableEngineModuleSupport = false;

        //RequiredByNative settings
        public static bool KeepOverloadsOfRequiredByNative = false;
        public static bool DisableRequiredByNativeForFieldsAndProperties = false;

        [HelpDetails("Enables special engine stripping behaviors")]
        public static List<EngineStrippingFlags> EngineStrippingFlag;

        [HelpDetails("Path to the modules.asset file.  Required if engine module stripping is enabled")]
        public static NPath EngineModulesAssetFile;

        [HelpDetails(
            "Path to the file containing data from the editor.  Required if engine module stripping is enabled")]
        public static NPath EditorDataFile;

        public static bool IncludeUnityEngine;

        [HelpDetails(
            "Assemblies to process for roots, applying unity specific root resolution logic")]
        public static NPath[] IncludeUnityRootAssembly;

        /// <summary>
        /// Starts at UltraConservative; the editor preset lowers it to LessConservative for the
        /// Aggressive and Experimental rule sets.
        /// </summary>
        [HideFromHelp]
        public static UnityRootResolutionStrategy UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;

        public static bool NoSweep = false;

        public static bool KeepLinkTimeAttributes = false;

        /// <summary>
        /// Can be set by the user or by the dots preset. InitAndSetup checks it after both presets
        /// have run, so it can override their values.
        /// </summary>
        [HelpDetails(
            "Ensures the output is predictable.  This will enable/disable options that would normally lead to assemblies being removed")]
        public static bool EnablePredictableOutput;

        public static bool DoNotDeleteAssemblies;

        [HelpDetails(
            "Enables dumping of assemblies to il and running peverify.  Requires --enable-snapshot.  Will cause noticeable increase in runtime.")]
        public static bool EnableIldump;

        /// <summary>
        /// A flags value that starts at 0. Presets OR bits into it, so bits supplied by the user
        /// are kept. For example, the editor preset adds BeforeFieldInit and UnreachableBodies
        /// together.
        /// </summary>
        [HideFromHelp] [OptionAlias("disable-opt")]
        public static Mono.Linker.CodeOptimizations DisableOptimization;
        [HideFromHelp] [OptionAlias("enable-opt")]
        public static Mono.Linker.CodeOptimizations EnableOptimization;

        [HideFromHelp]
        public static bool TinyStandardGenMode;

        [HideFromHelp]
        public static bool ExplicitReflection;

        [HideFromHelp]
        public static bool EnableImprovedReflection = false;

        [HelpDetails(
            "Indicate that this is a build with managed debugging enabled. Additional managed code may be preserved."
        )]
        public static bool EnableDebugger;

        /// <summary>
        /// Static initializers run only once per process, so this method restores the baseline
        /// values before every parse so that values from an earlier call do not carry over. Lists
        /// and arrays are reset to null rather than empty, which is why later setup code checks for
        /// null before appending. The non-zero defaults are CoreAction Skip, UserAction Link,
        /// RuleSet Conservative, Dotnetruntime Undefined and UnityRootStrategy UltraConservative.
        /// </summary>
        static void SetToDefaults()
        {
            SearchDirectory = null;
            DescriptorDirectory = null;

            Out = null;
            CoreAction = Mono.Linker.AssemblyAction.Skip;
            UserAction = Mono.Linker.AssemblyAction.Link;
            AdditionalAction = null;
            CustomStep = null;

            IncludeLinkXml = null;
            IncludeAssembly = null;
            IncludePublicAssembly = null;
            IncludeDirectory = null;
            IncludeXApi = null;
            I18n = null;

            RuleSet = RuleSet.Conservative;

            Parameter = null;

            LinkSymbols = false;
            KeepDebugMembers = false;
            NewMvid = false;
            DeterministicMvid = false;
            KeepFacades = false;
            DisableEmbeddedLinkXml = false;
            Version = false;

            EnableReport = false;
            ReducedTracing = false;
            DependenciesFile = null;
            DumpDependencies = false;

            EnableSnapshot = false;
            BuildTestBundle = false;
            SnapshotOut = null;

            EnablePause = false;
            EnableExitPause = false;

            UsedAttrsOnly = false;

            EnableProfiling = false;

            StripSecurity = false;

            SkipUnresolved = false;

            DisableStripResources = false;

            Dotnetprofile = null;
            Dotnetruntime = DotnetRuntime.Undefined;
            Architecture = null;
            Platform = null;
            IncludeProfileSearchDirs = false;
            IncludeProfileDescriptors = false;
            UseEditorOptions = false;
            UseDotsOptions = false;
            Silent = false;

            NoDefaultSearchDirs = false;
            DisablePreserveFeature = null;

            EnableFeature = null;
            EnableFeatureForCore = null;
            EnableFeatureForUser = null;
            EnableFeatureForUnity = null;
            SkipModificationExceptions = false;
            AllowVisibilityChanges = false;
            EditorSettingsFlag = EditorSettingsFlags.None;
            EnableEngineModuleStripping = false;
            DisableEngineModuleSupport = false;
            KeepOverloadsOfRequiredByNative = false;
            DisableRequiredByNativeForFieldsAndProperties = false;

            EngineStrippingFlag = null;
            EngineModulesAssetFile = null;
            EditorDataFile = null;
            IncludeUnityEngine = false;
            IncludeUnityRootAssembly = null;
            UnityRootStrategy = UnityRootResolutionStrategy.UltraConservative;
            NoSweep = false;
            KeepLinkTimeAttributes = false;
            EnablePredictableOutput = false;
            DoNotDeleteAssemblies = false;
            DisableOptimization = 0;
            EnableOptimization = 0;
            EnableIldump = false;
            ExplicitReflection = false;
            TinyStandardGenMode = false;
            EnableImprovedReflection = false;
            EnableDebugger = false;
            KeepDepAttributes = false;

            G = null;
            B = null;
            T = null;
        }

        /// <summary>
        /// Returns false when only help was shown or unknown arguments were found, and true once
        /// the options are parsed, validated and expanded by the presets. Invalid combinations do
        /// not return false; they raise ArgumentException, which passes up to the caller.
        /// </summary>
        public static bool InitAndSetup(string[] args)
        {
            SetToDefaults();

            // An empty argument list is treated like a help request, so running the tool with no
            // arguments prints usage instead of linking with defaults.
            if (OptionsParser.HelpRequested(args) || args.Length == 0)
            {
                OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
                return false;
            }

            // Prepare assigns the recognized options to this class's static fields and yields
            // whatever it could not match. The result is turned into a list so it can be counted
            // and then listed.
            var unknownArguments =
                OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly, false, OptionsHelpers.CommonCustomOptionParser).ToList();

            if (unknownArguments.Count > 0)
            {
                Console.WriteLine("Unknown arguments : ");
                foreach (var argument in unknownArguments)
                {
                    Console.WriteLine("\t {0}", argument);
                }

                return false;
            }

            // Runs before validation, so a retired option gets its migration message rather than
            // an unrelated combination error.
            BlockLegacyOptionsIfUsed();
            // Runs before any preset, so it checks only the values the user supplied. Flags that
            // presets turn on later, such as IncludeProfileDescriptors in editor mode, are not
            // checked here.
            ValidateArguments();

            if (UseEditorOptions)
            {
                SetupOtherArgumentsForUseEditorOptions();
            }

            if (UseDotsOptions)
            {
                SetupOtherArgumentsForUseDotsOptions();
            }

            // Must follow the editor preset, because that preset sets IncludeProfileDescriptors,
            // which this step reads to decide whether to add the profile's descriptor directories.
            if (Dotnetprofile != null)
            {
                SetupOtherArgumentsBasedOnProfile();
            }

            // Must follow the dots preset, which sets EnablePredictableOutput to true. Moving this
            // check earlier would skip the predictable-output settings for dots builds.
            if (EnablePredictableOutput)
            {
                SetupOtherArgumentsForPredictableOutput();
            }

            // ORs in two optimization bits. If the editor preset already set UnreachableBodies,
            // OR-ing it again has no further effect.
            if (TinyStandardGenMode)
            {
                SetupOtherArgumentsForTinyStandardGenMode();
            }

            return true;
        }

        /// <summary>
        /// Each check passes for null or empty strings, so only an explicit value for one of these
        /// fields stops the run. The message uses OptionsFormatter.NameFor to name the replacement
        /// field's option.
        /// </summary>
        static void BlockLegacyOptionsIfUsed()
        {
            if (!string.IsNullOrEmpty(G))
            {
                throw new ArgumentException(
                    $"The -g <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(NewMvid))} to enable the guid regeneration step");
            }

            if (!string.IsNullOrEmpty(B))
            {
                throw new ArgumentException(
                    $"The -b <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(LinkSymbols))} to enable symbol linking");
            }

            if (!string.IsNullOrEmpty(T))
            {
                throw new ArgumentException(
                    $"The -t <bool> argument has changed.  Please use {OptionsFormatter.NameFor<LinkerOptions>(nameof(KeepFacades))} to keeping facade assemblies");
            }
        }

        /// <summary>
        /// Checks run in sequence and the first failure throws. For example, with both editor and
        /// dots options set and no profile, the missing-profile error for editor mode is reported
        /// before the check that rejects the two options together.
        /// </summary>
        static void ValidateArguments()
        {
            if (UseEditorOptions)
            {
                if (Dotnetprofile == null)
                {
                    throw new ArgumentException(
                        $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions))} is used");
                }

                if (Dotnetruntime == DotnetRuntime.Undefined)
                {
                    throw new ArgumentException(
                        $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetruntime))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions))} is used");
                }

                // Platform is needed only in the Experimental case; the Conservative and
                // Aggressive rule sets accept a null platform in editor mode.
                if (RuleSet == RuleSet.Experimental &&
                    Platform == null)
                {
                    throw new ArgumentException(
                        $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(Platform))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions))} and the value of {OptionsFormatter.NameFor<LinkerOptions>(nameof(RuleSet))} is {RuleSet}");
                }
            }

            if (UseDotsOptions)
            {
                if (Dotnetprofile == null)
                {
                    throw new ArgumentException(
                        $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile))} is required when {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseDotsOptions))} is used");
                }

                // A null, empty or "none" value passes. Any other value, such as "all", fails only
                // when the profile is UnityTiny.
                if (!string.IsNullOrEmpty(I18n) &&
                    I18n != "none" &&
                    Dotnetprofile == Profile.UnityTiny)
                {
                    throw new ArgumentException(
                        $"When using dots options and the profile is {Profile.UnityTiny}, the only supported value for {OptionsFormatter.NameFor<LinkerOptions>(nameof(I18n))} is `none`");
                }

                // An empty array passes; only a non-empty list of unity root assemblies is
                // rejected in dots mode.
                if (IncludeUnityRootAssembly != null && IncludeUnityRootAssembly.Any())
                {
                    throw new ArgumentException(
                        $"{OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeUnityRootAssembly))} cannot be used with dots options.  Use {OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludePublicAssembly))} or {OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeAssembly))} instead");
                }
            }

            if (UseDotsOptions && UseEditorOptions)
            {
                throw new ArgumentException(
                    $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseDotsOptions))} and {OptionsFormatter.NameFor<LinkerOptions>(nameof(UseEditorOptions))} cannot be used together");
            }

            // Profile search directories and descriptors both come from Dotnetprofile, so these
            // two flags need a profile to be set.
            if (Dotnetprofile == null && IncludeProfileSearchDirs)
            {
                throw new ArgumentException(
                    $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileSearchDirs))} can only be used when the {OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile))} option is used");
            }

            if (Dotnetprofile == null && IncludeProfileDescriptors)
            {
                throw new ArgumentException(
                    $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileDescriptors))} can only be used when the {OptionsFormatter.NameFor<LinkerOptions>(nameof(Dotnetprofile))} option is used");
            }

            // Compared against the user's value only; the editor preset sets this flag later, so
            // it is not caught here.
            if (Dotnetprofile == Profile.UnityTiny && IncludeProfileDescriptors)
            {
                throw new ArgumentException(
                    $"The {OptionsFormatter.NameFor<LinkerOptions>(nameof(IncludeProfileDescriptors))} is not supported with profile `{Profile.UnityTiny.Name}`");
            }
        }

        /// <summary>
        /// Overwrites the user's values. Because it runs after the editor preset, KeepFacades set
        /// to true here replaces the editor preset's false.
        /// </summary>
        static void SetupOtherArgumentsForPredictableOutput()
        {
            DoNotDeleteAssemblies = true;
            KeepFacades = true;
            LinkSymbols = true;
        }

        static void SetupOtherArgumentsForTinyStandardGenMode()
        {
            DisableOptimization |= Mono.Linker.CodeOptimizations.BeforeFieldInit;
            DisableOptimization |= Mono.Linker.CodeOptimizations.UnreachableBodies;
        }

        /// <summary>
        /// Appends to the user's descriptor and search directories instead of replacing them, so
        /// user entries come first. IncludeLinkXml is always left non-null once a profile is set,
        /// even when nothing is added to it. Dotnetruntime is passed as it stands and may still be
        /// Undefined if neither preset ran.
        /// </summary>
        static void SetupOtherArgumentsBasedOnProfile()
        {
            if (IncludeProfileDescriptors)
            {
                if (DescriptorDirectory == null)
            {
                DescriptorDirectory = new List<NPath>();
            }

            // The directories depend on profile, runtime and rule set together, so this step must
            // run after the presets have settled Dotnetruntime and RuleSet.
            DescriptorDirectory.AddRange(DescriptorDirectoryUtils.DirectoriesFor(Dotnetprofile, Dotnetruntime, RuleSet));
        }

            if (IncludeLinkXml == null)
            {
                IncludeLinkXml = new List<NPath>();
            }

            if (IncludeProfileSearchDirs)
            {
                if (SearchDirectory == null)
            {
                SearchDirectory = new List<NPath>();
            }

            SearchDirectory.AddRange(Dotnetprofile.SearchDirectories);
        }
        }

        /// <summary>
        /// Shared by the editor and dots presets and called from each. Only I18n keeps a user
        /// value, and only if it is not empty; CoreAction, LinkSymbols, DeterministicMvid and
        /// StripSecurity are forced, and BeforeFieldInit is OR-ed into the disabled optimizations.
        /// </summary>
        static void SetupOtherArgumentsCommon()
        {
            if (string.IsNullOrEmpty(I18n))
            {
                I18n = "none";
            }

            CoreAction = Mono.Linker.AssemblyAction.Link;
            LinkSymbols = true;
            DeterministicMvid = true;
            StripSecurity = true;
            DisableOptimization |= Mono.Linker.CodeOptimizations.BeforeFieldInit;
        }

        /// <summary>
        /// For example, Experimental with Il2Cpp on a platform without COM support adds remoting,
        /// sre, com and etw. Under other rule sets only etw can be added, and only when a known
        /// platform is not Windows; a null platform adds nothing.
        /// </summary>
        static void SetupDisablePreserveFeaturesForEditorMode()
        {
            if (DisablePreserveFeature == null)
            {
                DisablePreserveFeature = new List<string>();
            }

            if (RuleSet == RuleSet.Experimental)
            {
                if (Dotnetruntime == DotnetRuntime.Il2Cpp)
                {
                    DisablePreserveFeature.Add("remoting");
                }

                // The sre entry is added for Il2Cpp or for an AOT profile, so a Mono runtime with
                // an AOT profile still disables it.
                if (Dotnetruntime == DotnetRuntime.Il2Cpp ||
                    Dotnetprofile is UnityAotProfile)
                {
                    DisablePreserveFeature.Add("sre");
                }

                // A null platform is treated as unknown, so nothing is added rather than assuming
                // no COM support.
                if (Platform != null && !Platform.SupportsCom)
                {
                    DisablePreserveFeature.Add("com");
                }

                DisablePreserveFeature.Add("etw");
            }
            else
            {
                if (Platform != null && !Platform.IsWindows)
                {
                    DisablePreserveFeature.Add("etw");
                }
            }
        }

        /// <summary>
        /// Unlike editor mode, remoting, sre and com do not depend on the rule set here. Because
        /// the dots preset sets Dotnetruntime to Il2Cpp when it is Undefined before calling this, a
        /// dots run without an explicit runtime always adds remoting and sre.
        /// </summary>
        static void SetupDisablePreserveFeaturesForDotsMode()
        {
            if (DisablePreserveFeature == null)
            {
                DisablePreserveFeature = new List<string>();
            }

            if (Dotnetruntime == DotnetRuntime.Il2Cpp)
            {
                DisablePreserveFeature.Add("remoting");
            }

            if (Dotnetruntime == DotnetRuntime.Il2Cpp ||
                Dotnetprofile is UnityAotProfile)
            {
                DisablePreserveFeature.Add("sre");
            }

            if (Platform != null && !Platform.SupportsCom)
            {
                DisablePreserveFeature.Add("com");
            }

            // The etw entry needs an AOT profile and then either a known non-Windows platform or
            // the Experimental rule set. For example, an AOT profile with a null platform under
            // Conservative adds no etw entry.
            if (Dotnetprofile is UnityAotProfile)
            {
                if (
                    (Platform != null && !Platform.IsWindows) ||
                    RuleSet == RuleSet.Experimental
                )
                {
                    DisablePreserveFeature.Add("etw");
                }
            }
        }

        /// <summary>
        /// These assignments override any command-line values for the same fields. Because
        /// IncludeProfileDescriptors is set to true, the later profile step adds descriptor
        /// directories even if the user did not ask for them.
        /// </summary>
        static void SetupOtherArgumentsForUseEditorOptions()
        {
            IncludeProfileDescriptors = true;
            KeepFacades = false;
            SkipUnresolved = true;
            IncludeUnityEngine = true;
            EnableImprovedReflection = true;
            KeepLinkTimeAttributes = true;
            KeepOverloadsOfRequiredByNative = true;
            DisableRequiredByNativeForFieldsAndProperties = true;
            DisableOptimization |= Mono.Linker.CodeOptimizations.UnreachableBodies;

            SetupOtherArgumentsCommon();
            SetupDisablePreserveFeaturesForEditorMode();

            // Conservative and Aggressive can both turn on KeepDebugMembers depending on the
            // editor flags. Experimental skips that call, so debug members are kept only if the
            // user passed the option directly.
            if (RuleSet == RuleSet.Conservative)
            {
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Aggressive)
            {
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;
                SetupKeepDebugMembersIfAppropriate();
            }
            else if (RuleSet == RuleSet.Experimental)
            {
                KeepFacades = false;
                UsedAttrsOnly = true;
                UnityRootStrategy = UnityRootResolutionStrategy.LessConservative;

                // Appends to any user-supplied list, so features the user enabled for core
                // assemblies stay in place next to this preset's set.
                if (EnableFeatureForCore == null)
                    EnableFeatureForCore = new List<Feature>();

                EnableFeatureForCore.AddRange(new[]
                {
                    Feature.EmptyNonReturningMethodRemoval, Feature.Inlining, Feature.InlineGetters,
                    Feature.InlineSetters, Feature.ConstantCompareReduction, Feature.PlatformFixing,
                    Feature.UnreachableBranchRemoval, Feature.CleanupStrandedUnusedStores,
                    Feature.CleanupEmptyBranches, Feature.EmptyScopeRemoval
                });
            }
            else
            {
                throw new NotSupportedException($"Unsupported {nameof(RuleSet)} value of {RuleSet}");
            }
        }

        /// <summary>
        /// SetupOtherArgumentsCommon runs first, so the dots-specific assignments below take
        /// precedence over it where they overlap. Setting EnablePredictableOutput here relies on
        /// InitAndSetup checking that flag after this preset.
        /// </summary>
        static void SetupOtherArgumentsForUseDotsOptions()
        {
            SetupOtherArgumentsCommon();
            EnablePredictableOutput = true;

            // Must come before SetupDisablePreserveFeaturesForDotsMode, which reads Dotnetruntime
            // to decide whether to add remoting and sre.
            if (Dotnetruntime == DotnetRuntime.Undefined)
            {
                Dotnetruntime = DotnetRuntime.Il2Cpp;
            }

            // Forces "none" for UnityTiny even though SetupOtherArgumentsCommon may have kept a
            // user value; validation has already rejected any value other than empty or "none" in
            // that case.
            if (Dotnetprofile == Profile.UnityTiny)
            {
                I18n = "none";
            }

            UsedAttrsOnly = true;
            DisableEngineModuleSupport = true;

            SetupDisablePreserveFeaturesForDotsMode();

            // Experimental appends its features to EnableFeature, including CleanupUnusedLocals,
            // which the editor preset's list does not have. Any other rule set instead runs the
            // debug-member check.
            if (RuleSet == RuleSet.Experimental)
            {
                if(EnableFeature == null)
                    EnableFeature = new List<Feature>();

                EnableFeature.AddRange(new []{ Feature.EmptyNonReturningMethodRemoval, Feature.EmptyScopeRemoval, Feature.UnreachableBranchRemoval,Feature.PlatformFixing,Feature.Inlining,Feature.InlineGetters,Feature.InlineSetters,Feature.ConstantCompareReduction,Feature.CleanupStrandedUnusedStores,Feature.CleanupEmptyBranches,Feature.CleanupUnusedLocals});
            }
            else
            {
                SetupKeepDebugMembersIfAppropriate();
            }
        }

        /// <summary>
        /// Either editor flag is enough: a build marked only Development still keeps debug members.
        /// The method only sets the field to true and never clears it, so a true value the user
        /// passed is kept.
        /// </summary>
        static void SetupKeepDebugMembersIfAppropriate()
        {
            if (EditorSettingsFlag.HasFlag(EditorSettingsFlags.AllowDebugging) || EditorSettingsFlag.HasFlag(EditorSettingsFlags.Development))
            {
                KeepDebugMembers = true;
            }
        }
    }
}
