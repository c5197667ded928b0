/*
 * Appends each message to Messages.log in the diagnostics output directory and also echoes it to
 * standard output.
 */
using System.IO;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Logging
{
    public class DiagnosticLogger : BaseLogger
    {
        private readonly NPath _logFilePath;

        public DiagnosticLogger(UnityLinkContext context)
        {
            // The log path is fixed at construction; the directory is taken from the context.
            _logFilePath = context.DiagnosticsOutputDirectory.Combine("Messages.log");
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            // The file is opened in append mode and closed for each message, so earlier entries
            // are kept and each line is flushed before the next call.
            using (var fileWriter = new StreamWriter(_logFilePath.ToString(), true))
                fileWriter.WriteLine(FormatIfNeeded(message, values));

            WriteToStdout(message, values);
        }
    }
}
