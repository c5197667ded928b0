/*
 * When reporting is enabled, this step writes two argument files to the diagnostics directory. One
 * holds the command-line arguments given to the constructor, and the other holds arguments rebuilt
 * from the LinkerOptions state.
 */
using NiceIO;
using Unity.IL2CPP.Common;
using Unity.Options;

namespace AlreTro.Steps.Diagnostic.Reports
{
    public class EarlyReportGenerationStep : BaseUnityStep
    {
        public const string OriginalArgumentFileName = "Arguments-Original.log";
        public const string FinalArgumentFileName = "Arguments-Final.log";

        /// <summary>
        /// Kept from construction until Process runs, then written one argument per line.
        /// </summary>
        readonly string[] _originalCommandLineArguments;

        public EarlyReportGenerationStep(string[] originalCommandLineArguments)
        {
            _originalCommandLineArguments = originalCommandLineArguments;
        }

        protected override void Process()
        {
            if (!LinkerOptions.EnableReport)
                return;

            Context.DiagnosticsOutputDirectory.EnsureDirectoryExists();
            DiagnosticUtilities.DumpArgumentsFile(_originalCommandLineArguments, Context.DiagnosticsOutputDirectory.Combine(OriginalArgumentFileName));
            // The rebuilt list reflects LinkerOptions as it stands when this step runs.
            DiagnosticUtilities.DumpArgumentsFile(OptionsParser.RecreateArgumentsFromCurrentState(typeof(LinkerOptions)), Context.DiagnosticsOutputDirectory.Combine(FinalArgumentFileName));
        }
    }
}
