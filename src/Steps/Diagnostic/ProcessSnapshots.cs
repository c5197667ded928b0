/*
 * A pipeline step that, for every assembly in the context, looks for a file of the same name in
 * both the snapshot input and output directories. For each file it finds, it runs an IL dump and
 * PE verification, but only when those tools are available. Tool availability is checked once
 * before the loop and passed down. base.Process runs after every assembly has been handled.
 */
using Mono.Cecil;
using Mono.Linker;
using NiceIO;
using AlreTro.Diagnostic;
using Unity.IL2CPP.Shell;

namespace AlreTro.Steps.Diagnostic
{
    public class ProcessSnapshots : BaseUnityStep
    {
        public const string VerifyStdoutFileNamePostfix = "-Verify.stdout";
        public const string VerifyStderrFileNamePostfix = "-Verify.stderr";

        protected override void Process()
        {
            NPath prelinkedDirectory = Context.SnapshotRunInputDirectory;
            NPath postlinkedDirectory = Context.SnapshotRunOutputDirectory;

            bool peVerifyAvailable = PeVerifier.Available();
            bool ilDumpAvailable = ILDumper.Available();

            foreach (var assembly in Context.GetAssemblies())
            {
                // Only the file name is kept, so the same assembly can be looked up in both
                // directories.
                var assemblyFileName = assembly.MainModule.FileName.ToNPath().FileName;

                ProcessAssemblyInDirectory(assemblyFileName, prelinkedDirectory, peVerifyAvailable, ilDumpAvailable);
                ProcessAssemblyInDirectory(assemblyFileName, postlinkedDirectory, peVerifyAvailable, ilDumpAvailable);
            }

            base.Process();
        }

        void ProcessAssemblyInDirectory(string fileName, NPath directory, bool peVerifyAvailable, bool ilDumpAvailable)
        {
            var assemblyPath = directory.Combine(fileName);

            // An assembly missing from a directory is skipped silently.
            if (!assemblyPath.FileExists())
                return;

            if (ilDumpAvailable)
                DumpIL(assemblyPath);

            if (peVerifyAvailable)
                Verify(assemblyPath);
        }

        void DumpIL(NPath assemblyPath)
        {
            ExecuteResult executeResult = ILDumper.Run(assemblyPath);
            // A failed dump is only logged at low importance, and processing continues.
            if (executeResult.ExitCode != 0)
                Context.LogMessage(MessageImportance.Low, string.Format("Failed to dump il for `{0}`", assemblyPath));
        }

        void Verify(NPath assemblyPath)
        {
            ExecuteResult executeResult = PeVerifier.Run(assemblyPath);

            // Output goes beside the assembly: Foo.dll yields Foo-Verify.stdout and
            // Foo-Verify.stderr. Both files are written even when verification succeeds.
            var stdout = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + VerifyStdoutFileNamePostfix);
            stdout.WriteAllText(executeResult.StdOut);

            var stderr = assemblyPath.Parent.Combine(assemblyPath.FileNameWithoutExtension + VerifyStderrFileNamePostfix);
            stderr.WriteAllText(executeResult.StdErr);

            if (executeResult.ExitCode != 0)
                Context.LogMessage(MessageImportance.Low, string.Format("peverify failed for `{0}`", assemblyPath));
        }
    }
}
