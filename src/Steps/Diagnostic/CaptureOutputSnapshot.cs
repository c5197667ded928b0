/*
 * Copies the linker output directory's files and subdirectories into the cleared snapshot output
 * directory. It also writes the snapshot's parent path to a log file in the diagnostics directory
 * and reports the snapshot root.
 */
using NiceIO;

namespace AlreTro.Steps.Diagnostic
{
    public class CaptureOutputSnapshot : BaseUnityStep
    {
        public const string DirectoryName = "output";
        public const string SnapshotInfoFileName = "SnapshotLocation.log";

        protected override void Process()
        {
            var linkerImplOutputPath = Context.OutputDirectory.ToNPath();
            var destination = Context.SnapshotRunOutputDirectory.DeleteContents();

            var diagnosticsOutputFile = Context.DiagnosticsOutputDirectory.Combine(SnapshotInfoFileName);
            // The parent of the output folder is recorded, not the output folder itself.
            diagnosticsOutputFile.WriteAllText(destination.Parent);

            linkerImplOutputPath.Files().Copy(destination);
            linkerImplOutputPath.Directories().Copy(destination);

            Context.LogMessage();
            Context.LogMessage($"Snapshots captured to : {Context.SnapshotRunRootDirectory}");
            Context.LogMessage();
        }
    }
}
