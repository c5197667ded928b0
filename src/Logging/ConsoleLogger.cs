/*
 * Writes every message to standard output regardless of importance, unless silent mode is on.
 */
using Mono.Linker;

namespace AlreTro.Logging
{
    public class ConsoleLogger : BaseLogger
    {
        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            WriteToStdout(message, values);
        }
    }
}
