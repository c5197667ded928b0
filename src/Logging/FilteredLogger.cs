/*
 * Echoes to standard output only messages whose importance is in a set fixed at construction; all
 * others are dropped.
 */
using System.Collections.Generic;
using Mono.Linker;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importanceLevelsToInclude;

        public FilteredLogger(MessageImportance importanceLevelToInclude) : this(new[] { importanceLevelToInclude })
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importanceLevelsToInclude)
        {
            // Copied into a set, so duplicates collapse and later changes to the caller's
            // collection have no effect. An empty set drops every message.
            _importanceLevelsToInclude = new HashSet<MessageImportance>(importanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (!_importanceLevelsToInclude.Contains(importance))
                return;

            WriteToStdout(message, values);
        }
    }
}
