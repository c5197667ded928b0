using System.Collections.Generic;
using Mono.Linker;

namespace AlreTro.Logging
{
    public class FilteredLogger : BaseLogger
    {
        private readonly HashSet<MessageImportance> _importantanceLevelsToInclude;

        public FilteredLogger(MessageImportance importantanceLevelToInclude) : this(new[] { importantanceLevelToInclude })
        {
        }

        public FilteredLogger(IEnumerable<MessageImportance> importantanceLevelsToInclude)
        {
            _importantanceLevelsToInclude = new HashSet<MessageImportance>(importantanceLevelsToInclude);
        }

        public override void LogMessage(MessageImportance importance, string message, params object[] values)
        {
            if (!_importantanceLevelsToInclude.Contains(importance))
                return;

            WriteToStdout(message, values);
        }
    }
}
