/*
 * Runs the given action under the given network credentials, handing them to Impersonator, which
 * decides whether impersonation is needed.
 */
using System;
using System.Management.Automation;
using System.Net;
using Enterprise.Common.Helpers.Win32;
using Enterprise.Common.Localizing;

namespace Enterprise.Automation
{
	[Cmdlet(VerbsLifecycle.Invoke, "WithImpersonation")]
	public class InvokeWithImpersonationCommand : CommandBase
	{
		[Parameter(Mandatory = true)]
		public Action Command { get; set; }

		[Parameter(Mandatory = true)]
		public NetworkCredential Credentials { get; set; }

		protected override void Process()
		{
			var credentials = Enterprise.Common.Credentials.CreateCredentialsForValidation(Credentials);
			Impersonator.ExecuteWithImpersonationIfNeeded(Command, credentials, new EmptyResourceProvider(), false);
		}
	}
}
