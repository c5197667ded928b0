/*
 * Base for the linker's loggers. Subclasses decide where messages go; they share formatting and a
 * console write that LinkerOptions.Silent suppresses.
 */
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Logging
{
    public abstract class BaseLogger : ILogger
    {
        public abstract void LogMessage(MessageImportance importance, string message, params object[] values);

        protected string FormatIfNeeded(string message, params object[] values)
        {
            // With no arguments the message is returned unchanged, so literal braces in it cannot
            // make string.Format throw.
            if (values.Length == 0)
                return message;
            return string.Format(message, values);
        }

        protected void WriteToStdout(string message, params object[] values)
        {
            if (!LinkerOptions.Silent)
                ConsoleOutput.Info.WriteLine(FormatIfNeeded(message, values));
        }
    }
}
