/*
 * Base for the cmdlets here: ProcessRecord runs the derived Process inside an assembly resolver
 * scope and reports any failure with a warning and the PowerShell call stack. Logger and Log write
 * timestamped text to the host.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Enterprise.Common;
using Enterprise.Common.Helpers;
using Enterprise.Common.Logging;
using Enterprise.Logging;

namespace Enterprise.Automation
{
	public abstract class CommandBase : PSCmdlet
	{
		private class DelegatingLogger : IComponentLogger
		{
			private readonly Action<string> _log;

			public DelegatingLogger(Action<string> log)
			{
				_log = log;
			}

			public void Write(EventSeverity severity, string eventMessage)
			{
				_log(string.Format("{0} {1}", severity, eventMessage));
			}
		}

		protected IComponentLogger Logger { get; }

		protected CommandBase()
		{
			// Log goes through SessionState, so logging works only while the cmdlet is running in
			// a session.
			Logger = new DelegatingLogger(message => Log(message));
		}

		protected sealed override void ProcessRecord()
		{
			try
			{
				var assembliesFolder = PathHelper.GetExecutingAssemblyDirectoryFullPath();
				var consoleComponentLogger = new ConsoleComponentLogger();
				var namesMapToResolveAssemblyAmbiguity = new Dictionary<string, string>
				{
					{"Newtonsoft.Json, Version=6.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed", "Newtonsoft.Json_6_0_0_0"}
				};
				// The resolver maps the named Newtonsoft.Json identity to another assembly name
				// and is disposed right after Process returns or throws.
				using (new AppDomainCodeBaseAssemblyResolver(assembliesFolder, consoleComponentLogger, namesMapToResolveAssemblyAmbiguity))
				{
					Process();
				}
			}
			catch (Exception exception)
			{
				WriteWarning(exception.ToString());
				// Prints each script name and line of the current PowerShell call stack before the
				// error is rethrown.
				SessionState.InvokeCommand.NewScriptBlock(
						"Write-Host ============ CALL STACK =============; Get-PSCallStack | %{ Write-Host \"$($_.ScriptName)($($_.ScriptLineNumber))\"}; Write-Host =====================================")
					.Invoke(new object[0]);
				// The new exception's message holds the full text of the original, including its
				// stack trace, and keeps the original as inner exception.
				throw new Exception(exception.ToString(), exception);
			}
		}

		protected abstract void Process();

		protected void Log(string message)
		{
			// The message is passed as $args[0] instead of being pasted into the script text, so
			// quotes or $ in it are not evaluated.
			SessionState.InvokeCommand.NewScriptBlock("Write-Host \"$($args[0])\"").Invoke(new object[]
			{
				string.Format("[{0}]\t{1}", DateTime.Now, message)
			});
		}
	}
}
