/*
 * Collects product log entries from a directory, a wildcard mask, a single file or URL, or zip
 * archives. Each text is parsed through an ILogEntryParser and filtered by component, body regex,
 * severity, execution context and, optionally, unique normalized body. Process picks the source,
 * can merge entries by time, and sets each entry's Count from the table of seen bodies. The whole
 * pipeline is lazy iterators, so files are read and events fire only as the caller enumerates. The
 * seen-body table lives on the instance and is never cleared, so counts build up across Process
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Enterprise.Common;
using Enterprise.Common.Archiving;
using Enterprise.Common.Helpers.FlaggedEnum;
using Enterprise.Common.Logging;
using Enterprise.Common.ExtensionAlgorithms;

namespace Enterprise.Automation.LogsFiltering
{
    public sealed class LogAnalyzer
    {
        private readonly ILogEntryParser _logEntryParser;
        private readonly LogEntryNormalizer _logEntryNormalizer;
        private readonly IComponentLogger _logger;

        /// <summary>
        /// An entry passes when its severity compares less than or equal to this value.
        /// </summary>
        public EventSeverity Severity { get; set; } = EventSeverity.Comment;
        /// <summary>
        /// Empty pattern arrays mean no body filtering at all.
        /// </summary>
        public string[] IncludedPatterns { get; set; } = new string[0];
        public string[] ExcludedPatterns { get; set; } = new string[0];
        public string ExecutionContext { get; set; } = string.Empty;
        /// <summary>
        /// A non-empty included list takes precedence, and the excluded list is then ignored.
        /// </summary>
        public IEnumerable<int> IncludedComponentsIds { get; set; } = new int[0];
        public IEnumerable<int> ExcludedComponentsIds { get; set; } = new int[0];
        /// <summary>
        /// The no-op handlers let the events be raised without null checks.
        /// </summary>
        public event Action<string, int> OnProgress = (_, __) => { };
        public event Action<string> OnFileProcessing = _ => { };

        public LogAnalyzer(ILogEntryParser logEntryParser, LogEntryNormalizer logEntryNormalizer, IComponentLogger logger)
        {
            _logEntryParser = logEntryParser;
            _logEntryNormalizer = logEntryNormalizer;
            _logger = logger;
        }
        /// <summary>
        /// Maps each normalized body to how many times it has passed the other filters.
        /// </summary>
        private readonly Dictionary<string, int> _processedBodies = new Dictionary<string, int>();
        private readonly IArchiveFactory _archiveFactory = new ZipArchiveFactory();
        public bool UniqueBody { get; set; }

        /// <summary>
        /// Zero turns the file-age filter off.
        /// </summary>
        public int LastDays { get; set; }

        public bool Merge { get; set; }

        public bool Recurse { get; set; }

        /// <summary>
        /// Used only when Process gets a directory.
        /// </summary>
        public string DefaultProductLogSearchPattern { get; set; }

        public IEnumerable<LogEntry> Process(string path)
        {
            // A directory is searched with DefaultProductLogSearchPattern, including subfolders
            // when Recurse is set. Any other path is treated as a single file, a URL or a wildcard
            // mask.
            IEnumerable<LogEntry> entries = Directory.Exists(path)
                                                ? FilterFilesList(Directory.GetFiles(path, DefaultProductLogSearchPattern, Recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                                                : FilterLogFileOrMask(path);

            if (Merge)
            {
                // OrderBy buffers every entry from every file before yielding the first one.
                // Because of this, all filtering and body counting has finished before any Count
                // is read.
                entries = entries.OrderBy(entry => entry.EntryDateTime);
            }

            foreach (var entry in entries)
            {
                // The key is present because IsBodyUnique has just added it. Without Merge,
                // entries stream out, so Count reflects only the duplicates seen so far. For
                // example, with bodies A, B, A, the first A is yielded with Count 1, and the later
                // A is dropped while the table moves on to 2.
                entry.Count = UniqueBody ? _processedBodies[_logEntryNormalizer.GetNormalizedBody(entry.Body)] : 1;
                yield return entry;
            }
        }

        private IEnumerable<LogEntry> FilterLogFileOrMask(string fileNameOrMask)
        {
            // A path without '?' or '*' goes straight to FilterLogFile, so a URL or zip path is
            // taken as it is.
            bool hasWildcards = fileNameOrMask.Contains('?') || fileNameOrMask.Contains('*');
            if (!hasWildcards)
            {
                return FilterLogFile(fileNameOrMask);
            }

            string directoryName = Path.GetDirectoryName(fileNameOrMask);
            // A bare mask such as "*.log" has an empty directory part and is searched in the
            // current directory.
            directoryName = string.IsNullOrEmpty(directoryName) ? "." : directoryName;
            var fileMask = Path.GetFileName(fileNameOrMask);
            if (fileMask == null)
                throw new ApplicationException("Invalid search pattern: " + fileNameOrMask);
            return FilterFilesList(Directory.GetFiles(directoryName, fileMask));
        }

        private IEnumerable<LogEntry> FilterFilesList(IEnumerable<string> files)
        {
            // Files older than LastDays by last write time are dropped, and the rest run oldest
            // first. For example, with LastDays 7, a file written 8.5 days ago is skipped.
            var sortedFiles = files
                .Select(file => new FileInfo(file))
                .Where(file => LastDays == 0 || (DateTime.Now - file.LastWriteTime).TotalDays <= LastDays)
                .OrderBy(fileInfo => fileInfo.LastWriteTime)
                .ToArray();

            // With 4 files this is 25, so progress reads 0, 25, 50, 75 and then 100. With no files
            // the loop never runs, and only "Completed" is reported.
            double percentMult = 100d / sortedFiles.Length;

            for(int i = 0; i < sortedFiles.Length; i++)
            {
                var file = sortedFiles[i];
                // Reported before any of that file's entries are read.
                OnProgress(file.Name, (int)(i * percentMult));
                foreach (var entry in FilterLogFile(file.FullName))
                {
                    yield return entry;
                }
            }
            // Reached only when the caller enumerates to the end.
            OnProgress("Completed", 100);
        }

        private IEnumerable<LogEntry> FilterLogFile(string file)
        {
            OnFileProcessing(file);
            // The ".zip" extension is matched without regard to case; any other path is read whole
            // as text.
            return Path.GetExtension(file).EqualsIgnoreCase(".zip") ? FilterZipArchive(file) : FilterEntries(Read(file), file);
        }

        private IEnumerable<LogEntry> FilterZipArchive(string file)
        {
            // An archive that cannot be opened produces no entries. Its exception has already been
            // logged by TryOpenZipArchive.
            if (!TryOpenZipArchive(file, out var archive))
            {
                yield break;
            }

            // The archive is disposed when enumeration ends or when the caller disposes the
            // enumerator early.
            using (archive)
            {
                foreach (var archiveEntry in archive.Entries)
                {
                    // Each archive entry is read fully as text and parsed with the zip's path as
                    // fileName, not the entry's name.
                    using (var reader = new StreamReader(archiveEntry.Open()))
                    {
                        foreach (var logEntry in FilterEntries(reader.ReadToEnd(), file))
                        {
                            yield return logEntry;
                        }
                    }
                }
            }
        }

        private bool TryOpenZipArchive(string file, out IArchive archive)
        {
            // The fallback logs the exception and yields null, and null is what the returned flag
            // is tested against.
            archive = ExceptionHandling.CriticalExceptionSafeHandle(() => _archiveFactory.OpenRead(file),
                                                  exception =>
                                                  {
                                                      _logger.WriteException(exception);
                                                      return null;
                                                  });
            return archive != null;
        }

        private IEnumerable<LogEntry> FilterEntries(string text, string fileName)
        {
            // IsBodyUnique changes state, so it must stay after the stateless checks. Otherwise
            // bodies dropped by a later filter would still count as seen.
            return _logEntryParser.Parse(text, fileName)
                                  .Where(entry => IsComponentSelected(entry)
                                             && IsBodySelected(entry)
                                             && IsSeveritySelected(entry)
                                             && IsExecutionContextSelected(entry)
                                             && IsBodyUnique(entry));
        }

        private bool IsExecutionContextSelected(LogEntry entry)
        {
            // Empty means any context; otherwise the match must be exact and case-sensitive.
            return string.IsNullOrEmpty(ExecutionContext) || ExecutionContext == entry.ExecutionContext;
        }

        /// <summary>
        /// For bodies A, A, B this returns true, false, true, and leaves A at 2 and B at 1.
        /// </summary>
        private bool IsBodyUnique(LogEntry entry)
        {
            if (!UniqueBody)
            {
                return true;
            }
            var normalizedBody = _logEntryNormalizer.GetNormalizedBody(entry.Body);
            if (_processedBodies.ContainsKey(normalizedBody))
            {
                ++_processedBodies[normalizedBody];
                return false;
            }
            _processedBodies[normalizedBody] = 1;
            return true;
        }

        private bool IsSeveritySelected(LogEntry entry)
        {
            // Depends on how EventSeverity values are ordered: every value at or below Severity
            // passes.
            return entry.Severity <= Severity;
        }

        private bool IsBodySelected(LogEntry entry)
        {
            // An excluded match wins over any included one. Excluded patterns use Multiline, so ^
            // and $ anchor at each line; included patterns do not.
            if (ExcludedPatterns.Any(pattern => Regex.IsMatch(entry.Body, pattern, RegexOptions.Multiline)))
            {
                return false;
            }
            if (!IncludedPatterns.Any())
            {
                return true;
            }
            return IncludedPatterns.Any(pattern => Regex.IsMatch(entry.Body, pattern));
        }

        private bool IsComponentSelected(LogEntry entry)
        {
            // Included IDs take precedence, so an ID in both lists is kept.
            if (IncludedComponentsIds.Any())
            {
                return IncludedComponentsIds.Contains(entry.Component);
            }
            return !ExcludedComponentsIds.Contains(entry.Component);
        }

        private static string Read(string path)
        {
            // Paths that start with "http" in any case are downloaded with the current user's
            // default credentials.
            if (path.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                using (var client = new WebClient())
                {
                    client.Credentials = CredentialCache.DefaultCredentials;
                    return client.DownloadString(path);
                }
            }

            // FileShare.ReadWrite allows reading a log that another process is still writing.
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fileStream))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Every field is set once in the constructor, except Count, which Process sets.
    /// </summary>
    public sealed class LogEntry
    {
        public DateTime EntryDateTime { get; }
        public string ExecutionContext { get; }
        public int ThreadId { get; }
        public EventSeverity Severity { get; }
        public int Component { get; }
        public string Body { get; }
        public string CompleteEntry { get; }
        public string FileName { get; }
        public int Count { get; set; } = 1;

        public LogEntry(DateTime itemDateTime, string executionContext, int threadId,
                              EventSeverity severity, int component, string body, string completeEntry, string fileName)
        {
            FileName = fileName;
            EntryDateTime = itemDateTime;
            ExecutionContext = executionContext;
            ThreadId = threadId;
            Severity = severity;
            Component = component;
            Body = body;
            CompleteEntry = completeEntry;
        }

        public override string ToString()
        {
            return CompleteEntry;
        }
    }

    /// <summary>
    /// Splits text into entries at each line that starts with a tab-separated header: date and
    /// time, execution context, thread ID, severity word and component word. Text before the first
    /// header is dropped. Lines that do not match the header become continuation lines of the entry
    /// before them. The component word is parsed as a TLogComponent value and stored as its
    /// integer.
    /// </summary>
    public sealed class ServiceLogEntryParser<TLogComponent> : ILogEntryParser where TLogComponent : struct
    {
        public IEnumerable<LogEntry> Parse(string text, string fileName)
        {
            var regex = new Regex(@"^(?'entryDateTime'\d\d\d\d-\d\d-\d\d [0-9:.]+)\t(?'executionContext'[^\t]+)\t(?'threadId'\d+)\t(?'severity'\w+)\t(?'component'\w+)(?'body'.*)$",
                                  RegexOptions.Multiline);
            var matches = regex.Matches(text).OfType<Match>().ToArray();
            // Select is lazy, and CreateLogEntry receives the full match array so it can find
            // where the next entry starts.
            return matches.Select((match, index) => CreateLogEntry(match, index, matches, text, fileName));
        }

        private static LogEntry CreateLogEntry(Match match, int index, Match[] matches, string text, string fileName)
        {
            // The regex accepts any time digits, but ParseExact needs exactly three fractional
            // digits; any other shape throws FormatException.
            DateTime itemDateTime = DateTime.ParseExact(match.Groups["entryDateTime"].Value, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            string executionContext = match.Groups["executionContext"].Value;
            int threadId = int.Parse(match.Groups["threadId"].Value);
            int component = Convert.ToInt32(match.Groups["component"].Value.Parse<TLogComponent>());
            var severity = match.Groups["severity"].Value.Parse<EventSeverity>();

            // An entry runs until the '\n' before the next header, and the last one runs to the end
            // of the text, less one trailing '\n'. With CRLF text, a '\r' is left at the end.
            int endIndex = index + 1 < matches.Length ? matches[index + 1].Index - 1 : text.Length - (text.EndsWith("\n") ? 1 : 0);
            string completeEntry = text.Substring(match.Index, endIndex - match.Index);

            // The body starts right after the component word, so it keeps that tab and runs
            // through all continuation lines up to endIndex.
            int startIndex = match.Groups["body"].Index;
            string body = text.Substring(startIndex, endIndex - startIndex);
            return new LogEntry(itemDateTime, executionContext, threadId, severity, component, body, completeEntry, fileName);
        }
    }
}
