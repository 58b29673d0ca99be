/*
 * Starts a console program without a window and captures what it writes to standard output.
 */
using System.Diagnostics;

namespace Enterprise.Common.ProcessUtils
{
	public sealed class ProcessExecutionResult
	{
		public ProcessExecutionResult(string output)
		{
			Output = output;
		}

		public string Output { get; }
	}

	public static class ProcessUtils
	{
		/// <summary>
		/// Runs the program to its end and returns its standard output.
		/// </summary>
		public static ProcessExecutionResult ExecuteConsoleProcess(string path, string arguments)
		{
			var startInfo = new ProcessStartInfo(path, arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true
			};
			using (var process = Process.Start(startInfo))
			{
				// Output is read to its end before waiting, because a child that fills the
				// redirected pipe would block and WaitForExit would never return.
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return new ProcessExecutionResult(output);
			}
		}
	}
}
