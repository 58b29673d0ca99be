/*
 * Opens one runspace per instance and imports the built module and this test assembly into it.
 * Each script runs in that runspace, and its output objects and its error, warning and information
 * streams are collected into a Result. State such as global variables persists between Run calls
 * until Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace Enterprise.Automation.Tests
{
	/// <summary>
	/// A runspace that has imported the built module, and this assembly for its derived cmdlets,
	/// as a user's PowerShell would.
	/// </summary>
	internal sealed class PowerShellSession : IDisposable
	{
		/// <summary>
		/// The module dll is looked up here, in the test output folder.
		/// </summary>
		public static readonly string ModuleFolder = AppContext.BaseDirectory;

		private readonly Runspace _runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());

		public PowerShellSession()
		{
			_runspace.Open();
			Run("Import-Module $args[0]; Import-Module $args[1]", Path.Combine(ModuleFolder, "Enterprise.Automation.dll"), typeof(PowerShellSession).Assembly.Location);
		}

		public sealed class Result
		{
			public PSObject[] Objects;
			public string[] Output;
			public string[] Errors;
			public string Warnings;
			public string Host;
		}

		public Result Run(string script, params object[] arguments)
		{
			using (var powerShell = PowerShell.Create())
			{
				powerShell.Runspace = _runspace;
				powerShell.AddScript(script);
				foreach (var argument in arguments)
				{
					powerShell.AddArgument(argument);
				}
				// Invoke runs the script with the arguments bound to $args in order.
				var objects = powerShell.Invoke().ToArray();
				// Warnings and Host are joined with line feeds, so tests check them with substring
				// matches. Host holds the information stream, where Write-Host text goes.
				return new Result
				{
					Objects = objects,
					Output = objects.Select(item => item.ToString()).ToArray(),
					Errors = powerShell.Streams.Error.Select(error => error.ToString()).ToArray(),
					Warnings = string.Join("\n", powerShell.Streams.Warning),
					Host = string.Join("\n", powerShell.Streams.Information)
				};
			}
		}

		public void Dispose()
		{
			_runspace.Dispose();
		}
	}
}
