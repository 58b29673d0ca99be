/*
 * Tests the service-log cmdlet against logs written to a fresh temporary folder for each test. It
 * reads them from a folder, a file mask, zip archives and an HTTP server. It checks the severity,
 * pattern, component and context filters, single-line output, merging by time and grouping of
 * equal bodies. Bodies runs the cmdlet with -OutObjects and returns each entry's trimmed body.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Enterprise.Automation.Tests
{
	public class LogFilteringTests : IDisposable
	{
		private readonly string _folder = Directory.CreateTempSubdirectory("logs").FullName;
		private readonly PowerShellSession _session = new PowerShellSession();

		public void Dispose()
		{
			_session.Dispose();
			Directory.Delete(_folder, true);
		}

		private static string Line(string time, string context, string severity, string component, string body)
		{
			// Builds one tab-separated entry ending in a line feed. For example, Line("10:00:00",
			// "main", "Info", "Core", "x") joins 2026-12-13 10:00:00.000, main, 7, Info, Core and
			// x with tabs.
			return "2026-12-13 " + time + ".000\t" + context + "\t7\t" + severity + "\t" + component + "\t" + body + "\n";
		}

		private string WriteLog(string name, string text, int minutesAgo = 0)
		{
			var path = Path.Combine(_folder, name);
			File.WriteAllText(path, text);
			// The write time orders the files when entries are not merged. It defaults to now.
			File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-minutesAgo));
			return path;
		}

		private string[] Bodies(string arguments, params object[] values)
		{
			return _session.Run("Get-TestServiceLog " + arguments + " -OutObjects | ForEach-Object { $_.Body.Trim() }", values).Output;
		}

		[Fact]
		public void ReadsFolderMaskZipAndHttpSources()
		{
			WriteLog("service.log", Line("10:00:00", "main", "Info", "Core", "from folder"));
			WriteLog("notes.txt", Line("10:00:01", "main", "Info", "Core", "from mask"));
			var zipFolder = Directory.CreateDirectory(Path.Combine(_folder, "zips")).FullName;
			using (var zip = ZipFile.Open(Path.Combine(zipFolder, "good.zip"), ZipArchiveMode.Create))
			using (var writer = new StreamWriter(zip.CreateEntry("inner.log").Open()))
			{
				writer.Write(Line("10:00:02", "main", "Info", "Core", "from zip"));
			}
			File.WriteAllText(Path.Combine(zipFolder, "broken.zip"), "not a zip");

			// A folder yields only *.log files, so notes.txt appears only through the *.txt mask.
			Assert.Equal(new[] {"from folder"}, Bodies("-Path $args[0]", _folder));
			Assert.Equal(new[] {"from mask"}, Bodies("-Path $args[0]", Path.Combine(_folder, "*.txt")));
			var zipResult = _session.Run("Get-TestServiceLog -Path $args[0] -OutObjects | ForEach-Object { $_.Body.Trim() }", Path.Combine(zipFolder, "*.zip"));
			Assert.Equal(new[] {"from zip"}, zipResult.Output);
			// The broken archive is reported on the host as an InvalidDataException, while the
			// good archive's entry is still read.
			Assert.Contains("Error System.IO.InvalidDataException", zipResult.Host);

			// Binding port 0 lets the system pick a free port, which is then released for the
			// HttpListener.
			var port = FreePort();
			using (var listener = new HttpListener())
			{
				listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
				listener.Start();
				var serving = Task.Run(() =>
				{
					// GetContext blocks until the cmdlet requests the log, and exactly one
					// response is served.
					var context = listener.GetContext();
					var body = Encoding.UTF8.GetBytes(Line("10:00:03", "main", "Info", "Core", "from http"));
					context.Response.OutputStream.Write(body, 0, body.Length);
					context.Response.Close();
				});
				Assert.Equal(new[] {"from http"}, Bodies("-Path $args[0]", "http://127.0.0.1:" + port + "/service.log"));
				serving.Wait(TimeSpan.FromSeconds(10));
			}
		}

		[Fact]
		public void FiltersBySeverityPatternsComponentsAndContext()
		{
			// The indented line has no timestamp, so it joins the Error entry's body.
			var path = WriteLog("service.log",
				Line("10:00:00", "ctxA", "Info", "Core", "Started") +
				Line("10:00:01", "ctxB", "Error", "Scanner", "Failed item") + "  at Stack.Frame()\n" +
				Line("10:00:02", "ctxA", "Warning", "Updater", "Update skipped") +
				Line("10:00:03", "ctxA", "Comment", "Core", "Stopped"));

			Assert.Equal(4, Bodies("-Path $args[0]", path).Length);
			// Warning keeps the Warning and Error entries and drops Info and Comment.
			Assert.Equal(new[] {"Failed item\n  at Stack.Frame()", "Update skipped"}, Bodies("-Path $args[0] -Severity Warning", path));
			Assert.Equal(new[] {"Started", "Stopped"}, Bodies("-Path $args[0] -IncludedPatterns 'St.*ed'", path));
			// Both bodies match an included pattern, and the excluded pattern matches the Error
			// entry's second line, so only Update skipped remains.
			Assert.Equal(new[] {"Update skipped"}, Bodies("-Path $args[0] -IncludedPatterns item,skipped -ExcludedPatterns '^  at'", path));
			// With both lists given, the Scanner entry is still returned.
			Assert.Equal(new[] {"Failed item\n  at Stack.Frame()", "Update skipped"}, Bodies("-Path $args[0] -IncludedComponents Scanner,Updater -ExcludedComponents Scanner", path));
			Assert.Equal(new[] {"Started", "Failed item\n  at Stack.Frame()", "Stopped"}, Bodies("-Path $args[0] -ExcludedComponents Updater", path));
			Assert.Equal(new[] {"Failed item\n  at Stack.Frame()"}, Bodies("-Path $args[0] -ExecutionContext ctxB", path));

			// -SingleLine prints the entry's first line as text, without its continuation line.
			var lines = _session.Run("Get-TestServiceLog -Path $args[0] -SingleLine -Severity Error", path).Output;
			Assert.Equal(new[] {"2026-12-13 10:00:01.000\tctxB\t7\tError\tScanner\tFailed item"}, lines);

			var unterminated = WriteLog("unterminated.log", Line("10:00:04", "ctxA", "Info", "Core", "Last entry").TrimEnd('\n'));
			Assert.Equal(new[] {"Last entry"}, Bodies("-Path $args[0]", unterminated));
		}

		[Fact]
		public void UniqueBodyCountsAndMergeOrdersAcrossFiles()
		{
			// old.log is dated ten minutes back. Without -Merge its entries come before those of
			// new.log, and -Merge interleaves both files by timestamp.
			WriteLog("old.log", Line("10:00:00", "main", "Info", "Core", "Job 1 done") + Line("10:00:02", "main", "Info", "Core", "Job 12 done"), 10);
			WriteLog("new.log", Line("10:00:01", "main", "Info", "Core", "Job 3 done") + Line("10:00:03", "main", "Info", "Core", "Idle"));

			Assert.Equal(new[] {"Job 1 done", "Job 12 done", "Job 3 done", "Idle"}, Bodies("-Path $args[0]", _folder));
			Assert.Equal(new[] {"Job 1 done", "Job 3 done", "Job 12 done", "Idle"}, Bodies("-Path $args[0] -Merge", _folder));

			var unique = _session.Run("Get-TestServiceLog -Path $args[0] -UniqueBody -Merge -OutObjects | ForEach-Object { $_.Body.Trim() + '=' + $_.Count }", _folder).Output;
			// Digits normalize to one placeholder, so Job 1 done, Job 12 done and Job 3 done form
			// one group with a count of 3, shown by its first body.
			Assert.Equal(new[] {"Job 1 done=3", "Idle=1"}, unique);

			var contexts = WriteLog("contexts.txt", Line("10:00:00", "ctxB", "Info", "Core", "Job 5 done") + Line("10:00:01", "ctxA", "Info", "Core", "Job 6 done"));
			// Job 5 and Job 6 share a normalized body, but only Job 6 is in ctxA. The result shows
			// that the context filter applies before grouping.
			Assert.Equal(new[] {"Job 6 done"}, Bodies("-Path $args[0] -UniqueBody -ExecutionContext ctxA", contexts));
		}

		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
