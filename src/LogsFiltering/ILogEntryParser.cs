/*
 * Turns a log file's text into LogEntry objects, and passes fileName along into each entry.
 */
using System.Collections.Generic;

namespace Enterprise.Automation.LogsFiltering
{
    public interface ILogEntryParser
    {
        IEnumerable<LogEntry> Parse(string text, string fileName);
    }
}
