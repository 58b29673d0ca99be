/*
 * Checks which cmdlets the imported module exposes and how Invoke-WithImpersonation reports a
 * failing script.
 */
using Xunit;

namespace Enterprise.Automation.Tests
{
	public class ModuleTests
	{
		[Fact]
		public void ModuleListsItsCmdlets()
		{
			using (var session = new PowerShellSession())
			{
				var names = session.Run("Get-Command -Module Enterprise.Automation | ForEach-Object Name").Output;

				// Only the module's own cmdlets are listed, in this order; the test cmdlets come
				// from the test assembly.
				Assert.Equal(new[] {"Check-SqlAccess", "Enable-Audit", "Get-CurrentUserDisplayName", "Get-Log", "Invoke-WithImpersonation", "Open-ConsoleImpersonatedCommand", "Reset-Password", "Set-Password"}, names);
			}
		}

		[Fact]
		public void FailingWorkShowsWarningAndCallStackThenEndsInError()
		{
			using (var session = new PowerShellSession())
			{
				// An empty credential names no other account. The thrown text must reach the
				// warning, error and host streams.
				var result = session.Run("Invoke-WithImpersonation -Command { throw 'work failed' } -Credentials (New-Object System.Net.NetworkCredential)");

				Assert.Contains("work failed", result.Warnings);
				Assert.Contains("============ CALL STACK =============", result.Host);
				Assert.Contains(result.Errors, error => error.Contains("work failed"));
			}
		}
	}
}
