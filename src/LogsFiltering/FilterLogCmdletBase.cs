/*
 * Base for log-filtering cmdlets: BeginProcessing copies the set parameters and the derived
 * class's parser, component lists and default pattern onto a LogAnalyzer. Process runs it over
 * Path and writes each matching entry, heading each new file with a green host line. Progress and
 * file names are reported through PowerShell progress and verbose output.
 */
using System.Collections.Generic;
using System.Management.Automation;
using Enterprise.Common.Logging;

namespace Enterprise.Automation.LogsFiltering
{
	public abstract class FilterLogCmdletBase : CommandBase
	{
		/// <summary>
		/// Created in BeginProcessing and reused by every Process call, so Process must not run
		/// before BeginProcessing.
		/// </summary>
		private LogAnalyzer _logAnalyzer;

		[Parameter(Mandatory = true, Position = 0,
			HelpMessage = 
			"Путь к файлу логу, либо путь с маской, либо путь к папке с логами (в этом случае используется маска по умолчанию DefaultProductLogSearchPattern), либо ссылка на файл"
			)]
		public string Path { get; set; }

		[Parameter(HelpMessage = "Максимальный уровень severity")]
		public EventSeverity? Severity { get; set; }

		[Parameter(HelpMessage = "Выводить только сообщения, удовлетворяющие этому шаблону")]
		public string[] IncludedPatterns { get; set; }

		[Parameter(HelpMessage = "Не выводить сообщения, удовлетворяющие этому шаблону")]
		public string[] ExcludedPatterns { get; set; }

		[Parameter(HelpMessage = "Выводить сообщения в виде объектов для последующей обработки")]
		public SwitchParameter OutObjects { get; set; }

		[Parameter(HelpMessage = "Выводить только уникальные сообщения")]
		public SwitchParameter UniqueBody { get; set; }

		[Parameter(HelpMessage = "Если установлено, то будут выводится только сообщения за последние LastDays дней")]
		public int? LastDays { get; set; }

		[Parameter(HelpMessage = "Выводить только первую строчку каждого сообщения")]
		public SwitchParameter SingleLine { get; set; }

		[Parameter(HelpMessage = "Выводить только сообщения с указанным контекстом")]
		public string ExecutionContext { get; set; }

		[Parameter(HelpMessage = "Произвести сквозную сортировку всех сообщений по дате. Нужно для получения общего лога со сквозной хронологической сортировкой сообщений от разных процессов.")]
		public SwitchParameter Merge { get; set; }

		[Parameter(HelpMessage = "Запрашивать логи в дочерних директориях.")]
		public SwitchParameter Recurse { get; set; }

		protected abstract IEnumerable<int> IncludedComponentsIds { get; }
		protected abstract IEnumerable<int> ExcludedComponentsIds { get; }
		protected abstract string DefaultProductLogSearchPattern { get; }

		/// <summary>
		/// Only the options that were given are copied; anything left unset keeps the LogAnalyzer's
		/// own default.
		/// </summary>
		protected override void BeginProcessing()
		{
			base.BeginProcessing();

			_logAnalyzer = new LogAnalyzer(GetLogEntryParser(), new LogEntryNormalizer(null), Logger);
			// The analyzer reports progress as a file name and a percentage, which the private
			// WriteProgress overload turns into a progress record.
			_logAnalyzer.OnProgress += WriteProgress;
			_logAnalyzer.OnFileProcessing += fileName => WriteVerbose("Processing " + fileName);
			if (Severity != null)
			{
				_logAnalyzer.Severity = Severity.Value;
			}
			if (IncludedPatterns != null)
			{
				_logAnalyzer.IncludedPatterns = IncludedPatterns;
			}
			if (ExcludedPatterns != null)
			{
				_logAnalyzer.ExcludedPatterns = ExcludedPatterns;
			}
			if (UniqueBody)
			{
				_logAnalyzer.UniqueBody = true;
			}
			if (LastDays.HasValue)
			{
				_logAnalyzer.LastDays = LastDays.Value;
			}
			if (ExecutionContext != null)
			{
				_logAnalyzer.ExecutionContext = ExecutionContext;
			}
			if (Merge)
			{
				_logAnalyzer.Merge = true;
			}
			if (Recurse)
			{
				_logAnalyzer.Recurse = true;
			}
			// These come from the derived class; returning null keeps the analyzer's default for
			// that filter.
			if (IncludedComponentsIds != null)
			{
				_logAnalyzer.IncludedComponentsIds = IncludedComponentsIds;
			}
			if (ExcludedComponentsIds != null)
			{
				_logAnalyzer.ExcludedComponentsIds = ExcludedComponentsIds;
			}
			if (DefaultProductLogSearchPattern != null)
			{
				_logAnalyzer.DefaultProductLogSearchPattern = DefaultProductLogSearchPattern;
			}
		}

		protected abstract ILogEntryParser GetLogEntryParser();

		protected override void Process()
		{
			var filteredEntries = _logAnalyzer.Process(Path);
			WriteEntries(filteredEntries);
		}

		private void WriteEntries(IEnumerable<LogEntry> filteredEntries)
		{
			// Starting empty makes the first entry print a header, unless its FileName is itself
			// empty.
			var currentFileName = string.Empty;
			foreach (var entry in filteredEntries)
			{
				if (entry.FileName != currentFileName)
				{
					currentFileName = entry.FileName;
					// The header goes to the host, not the output pipeline, so it never mixes with
					// written entries or objects.
					InvokeCommand.InvokeScript("Write-Host -ForegroundColor Green -Object \"Log records from '$($args[0])'\"", currentFileName);
				}
				WriteEntry(entry);
			}
		}

		/// <summary>
		/// OutObjects wins over SingleLine; with neither set the full entry text is written.
		/// </summary>
		private void WriteEntry(LogEntry entry)
		{
			if (OutObjects)
			{
				WriteObject(entry);
				return;
			}
			if (SingleLine)
			{
				// For "Error\r\n  at X" on Windows the index is 5 and only "Error" is written; an
				// entry without a newline is written whole.
				var lineBreakIndex = entry.CompleteEntry.IndexOf(System.Environment.NewLine, System.StringComparison.Ordinal);
				WriteObject(lineBreakIndex == -1 ? entry.CompleteEntry : entry.CompleteEntry.Substring(0, lineBreakIndex));
				return;
			}
			WriteObject(entry.CompleteEntry);
		}

		private void WriteProgress(string fileName, int percents)
		{
			// Every record uses activity id 0, so each file updates the same bar; 100 percent
			// marks it completed.
			WriteProgress(new ProgressRecord(0, fileName, "Processing")
			{
				RecordType = percents == 100 ? ProgressRecordType.Completed : ProgressRecordType.Processing,
				PercentComplete = percents
			});
		}
	}
}
