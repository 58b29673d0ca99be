/*
 * Get-Log cmdlet: after the password check, it reads every file whose name contains
 * "advanced_protection" in the "logs" folder beside the assembly. Each file is parsed as CSV, and
 * only rows that match Filter are kept. The rows become entries with a parsed UTC time, are sorted
 * by that time, and are written to the pipeline one by one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Enterprise.Common;
using Enterprise.Common.Helpers;
using Enterprise.Logging.AdvancedProtection;
using Enterprise.Scanning.Common.Csv;

namespace Enterprise.Automation.AdvancedProtection
{
    [Cmdlet(VerbsCommon.Get, "Log")]
    public class GetLogCommand : AdvancedSecurityUsingCommandBase
    {
        public GetLogCommand()
        {
            // Defaults: oldest entries first, and an empty Filter, which keeps every row.
            Sorting = SortingMode.Ascending;
            Filter = string.Empty;
        }

        [Parameter]
        public SortingMode Sorting { get; set; }

        [Parameter]
        public string Filter { get; set; }

        protected override void ProcessAdvancedProtection()
        {
            IfAuthorized("Для чтения журнала аудита введите пароль: ", 
                         "Для возможности чтения журнала аудита включите режим защиты и установите пароль.",
                         () =>
                         {
                             // Entries from all files are merged before sorting, so ordering is by
                             // time across files, not per file.
                             var entries = Sort(GetLogFiles().SelectMany(ReadLogEntries)).ToArray();
                             // The true argument enumerates the array, so each entry reaches the
                             // pipeline as a separate object.
                             WriteObject(entries, true);
                         });
        }

        private static IEnumerable<string> GetLogFiles()
        {
            // Directory.GetFiles throws when the logs folder does not exist. The mask matches the
            // text anywhere in the file name.
            return Directory.GetFiles(Path.Combine(PathHelper.GetExecutingAssemblyDirectoryName(), "logs"), "*advanced_protection*");
        }

        private IEnumerable<AdvancedProtectionCsvLogEntry> Sort(IEnumerable<AdvancedProtectionCsvLogEntry> entries)
        {
            switch (Sorting)
            {
                case SortingMode.Ascending:
                    return entries.OrderBy(item => item.UtcTime);
                case SortingMode.Descending:
                    return entries.OrderByDescending(item => item.UtcTime);
                default:
                    // Reached only by an undefined SortingMode value, for example one cast from an
                    // integer.
                    throw new InvalidEnumValueException(Sorting);
            }
        }

        private IEnumerable<AdvancedProtectionCsvLogEntry> ReadLogEntries(string logFileName)
        {
            // FileShare.ReadWrite lets the file be read while the logger still holds it open for
            // writing. ToArray is needed inside the using block, because a lazy query would run
            // after the stream is closed.
            using (var loggingStream = File.Open(logFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new CsvParser(null, true).Parse(loggingStream)
                                                .Where(MatchFilter)
                                                .Select(CreateCsvLogEntry)
                                                .ToArray();
            }
        }

        /// <summary>
        /// Each row needs at least ten values, and a shorter row throws IndexOutOfRangeException.
        /// Only the first value is converted; the rest are kept as strings.
        /// </summary>
        private static AdvancedProtectionCsvLogEntry CreateCsvLogEntry(string[] parsedCsvLineValues)
        {
            return new AdvancedProtectionCsvLogEntry
            {
                UtcTime = GetDateTimeFromString(parsedCsvLineValues[0]),
                EventType = parsedCsvLineValues[1],
                EventResult = parsedCsvLineValues[2],
                SubjectId = parsedCsvLineValues[3],
                User = parsedCsvLineValues[4],
                SettingChanged = parsedCsvLineValues[5],
                BasesIssueDate = parsedCsvLineValues[6],
                AntivirusScanMode = parsedCsvLineValues[7],
                AntivirusScanSettings = parsedCsvLineValues[8],
                ThreatDescription = parsedCsvLineValues[9],
            };
        }

        private bool MatchFilter(IEnumerable<string> values)
        {
            // An empty Filter keeps every row. Otherwise the row's values are tested against
            // Filter with an ordinal, case-insensitive comparison.
            return Filter == string.Empty || values.Contains(Filter, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime GetDateTimeFromString(string dateTime)
        {
            // "G" under the invariant culture is the general date and long time pattern,
            // month/day/year then hours:minutes:seconds. A value in any other shape throws
            // FormatException.
            return DateTime.ParseExact(dateTime, "G", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds the parsed timestamp, which Sort uses as its key, to the string fields of the base
        /// entry.
        /// </summary>
        private class AdvancedProtectionCsvLogEntry : AdvancedProtectionCsvLogEntryBase
        {
            public DateTime UtcTime { get; set; }
        }
    }

    /// <summary>
    /// Chosen through the Sorting parameter; Sort throws for any value not listed here.
    /// </summary>
    public enum SortingMode
    {
        Ascending,
        Descending,
    }
}
