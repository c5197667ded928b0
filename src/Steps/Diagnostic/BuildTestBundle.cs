/*
 * Builds a directory from the current run so the link can be replayed as a test. Process clears
 * the test bundle directory, then writes two argument files: the original command line as given to
 * the constructor, and a short list rebuilt from the root-assembly and include-assembly options.
 * It then copies each input assembly, skipping core assemblies that the runtime profile can
 * already supply, and finally copies the link XML, engine modules asset and editor data files when
 * those options are set.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Common.Profiles;
using Unity.Options;

namespace AlreTro.Steps.Diagnostic
{
    public class BuildTestBundle : BaseUnityStep
    {
        public const string ForTestArgumentFileName = "AlreTroArguments-ForTest.log";
        public const string OriginalArgumentFileName = "AlreTroArguments-Original.log";
        public const string DirectoryName = "testbundle";

        /// <summary>
        /// Captured at construction and written out unchanged as the original arguments file.
        /// </summary>
        readonly string[] _originalCommandLineArguments;

        public BuildTestBundle(string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
        }

        protected override void Process()
        {
            // Clearing first keeps files from an earlier bundle out of this one; the returned
            // directory is the target for every later copy.
            var testBundleDirectory = Context.TestBundleRunDirectory.DeleteContents();


            DiagnosticUtilities.DumpArgumentsFile(_originalCommandLineArguments, testBundleDirectory.Combine(OriginalArgumentFileName));
            DiagnosticUtilities.DumpArgumentsFile(RecreateArgumentsUniqueToTheTest(), testBundleDirectory.Combine(ForTestArgumentFileName));

            // With no dotnet profile set, core assemblies are looked up in the Profile.UnityAot
            // search directories.
            var runtimeProfile = (Context.DotnetProfile != null) ? Context.DotnetProfile : Profile.UnityAot;
            foreach (var assembly in Context.GetAssemblies())
            {
                // A core assembly is skipped only when its file name is found in the profile's
                // search directories; a core assembly missing from them is still copied, as is
                // every non-core assembly.
                if (AssemblyUtils.IsCore(assembly) && Profile.FindAssemblyInSearchDirectories(runtimeProfile, assembly.MainModule.FileName.ToNPath().FileName) != null)
                    continue;

                DiagnosticUtilities.FindAndCopyAssemblyFileTo(assembly, testBundleDirectory);
            }

            if (LinkerOptions.IncludeLinkXml != null)
            {
                // Distinct drops repeated paths so the same link XML file is not copied twice.
                foreach (var linkXmlFile in LinkerOptions.IncludeLinkXml.Distinct())
                {
                    // Only the destination name is changed: "preserve.txt" becomes "preserve.xml",
                    // while "preserve.xml" keeps its name.
                    var fixedLinkXmlFilename = linkXmlFile.FileName.ToNPath();
                    if (fixedLinkXmlFilename.ExtensionWithDot != ".xml")
                        fixedLinkXmlFilename = (fixedLinkXmlFilename.FileNameWithoutExtension + ".xml").ToNPath();
                    DiagnosticUtilities.CopyFileToDeduplicated(linkXmlFile, testBundleDirectory, fixedLinkXmlFilename);
                }
            }

            if (LinkerOptions.EngineModulesAssetFile != null)
                LinkerOptions.EngineModulesAssetFile.Copy(testBundleDirectory.Combine(LinkerOptions.EngineModulesAssetFile.FileName));

            if (LinkerOptions.EditorDataFile != null)
                LinkerOptions.EditorDataFile.Copy(testBundleDirectory.Combine(LinkerOptions.EditorDataFile.FileName));
        }

        /// <summary>
        /// Emits one formatted option per IncludeUnityRootAssembly value, then one per
        /// IncludeAssembly value; a null option list adds nothing, so the result can be empty.
        /// </summary>
        string[] RecreateArgumentsUniqueToTheTest()
        {
            var arguments = new List<string>();
            if (LinkerOptions.IncludeUnityRootAssembly != null)
            {
                foreach (var assembly in LinkerOptions.IncludeUnityRootAssembly)
                    arguments.Add(OptionsFormatter.FormatWithValue<LinkerOptions>(nameof(LinkerOptions.IncludeUnityRootAssembly), assembly));
            }

            if (LinkerOptions.IncludeAssembly != null)
            {
                foreach (var assemblyName in LinkerOptions.IncludeAssembly)
                    arguments.Add(OptionsFormatter.FormatWithValue<LinkerOptions>(nameof(LinkerOptions.IncludeAssembly), assemblyName));
            }

            return arguments.ToArray();
        }
    }
}
