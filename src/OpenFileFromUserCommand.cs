/*
 * Starts a file or program under a user name, password and optional domain, handing the
 * credentials to Impersonator, which decides whether impersonation is needed.
 */
using System.Management.Automation;
using System.Net;
using Enterprise.Common;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Localizing;

namespace Enterprise.Automation
{
	[Cmdlet(VerbsCommon.Open, "ConsoleImpersonatedCommand")]
	public class OpenFileFromUserCommand : CommandBase
	{
		/// <summary>
		/// Empty defaults mean the NetworkCredential gets empty strings, not null, when Arguments
		/// or Domain is omitted.
		/// </summary>
		public OpenFileFromUserCommand()
		{
			Arguments = string.Empty;
			Domain = string.Empty;
		}


		[Parameter(Mandatory = true), ValidateNotNullOrEmpty]
		public string UserName { get; set; }

		[Parameter(Mandatory = true), ValidateNotNullOrEmpty]
		public string Password { get; set; }

		[Parameter(Mandatory = true), ValidateNotNullOrEmpty]
		public string FilePath { get; set; }

		[Parameter]
		public string Arguments { get; set; }

		[Parameter]
		public string Domain { get; set; }

		protected override void Process()
		{
			var credentials = Credentials.CreateActiveDirectoryAccessCredentials(new NetworkCredential(UserName, Password, Domain));
			// Process.Start can return null when no new process is started; the handle is released
			// at once without waiting for the process to exit.
			Impersonator.ExecuteWithImpersonationIfNeeded(() => System.Diagnostics.Process.Start(FilePath, Arguments)?.Dispose(), credentials, new ResourceProviderLoopback(), false);
		}
	}
}
