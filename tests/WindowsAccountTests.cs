/*
 * Tests the account cmdlets as the current user: the display name, running a script block under
 * given credentials, starting a console process, and the SQL access check.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Enterprise.Automation.Tests
{
	public class WindowsAccountTests : IDisposable
	{
		private readonly PowerShellSession _session = new PowerShellSession();

		public void Dispose()
		{
			_session.Dispose();
		}

		[Fact]
		public void DisplayNameWithoutDomainIsLogonName()
		{
			Assert.Equal(new[] {Environment.UserName}, _session.Run("Get-CurrentUserDisplayName").Output);
		}

		[Fact]
		public void CommandRunsAtOnceOnlyWhenNoOtherAccountIsNamed()
		{
			// The global variable starts as no and becomes yes only if the script block runs.
			const string invoke = "$global:ran = 'no'; Invoke-WithImpersonation -Command { $global:ran = 'yes' } -Credentials (New-Object System.Net.NetworkCredential($args[0], 'password')); $global:ran";

			// An empty user name or the current user's own name runs the block directly.
			Assert.Equal(new[] {"yes"}, _session.Run(invoke, "").Output);
			Assert.Equal(new[] {"yes"}, _session.Run(invoke, Environment.UserName).Output);

			// Naming another account leaves the block unrun and writes errors.
			var otherUser = _session.Run(invoke, "another-user");
			Assert.Equal(new[] {"no"}, otherUser.Output);
			Assert.NotEmpty(otherUser.Errors);
		}

		[Fact]
		public void ConsoleCommandStartsForCurrentUser()
		{
			var marker = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".started");
			_session.Run("Open-ConsoleImpersonatedCommand -UserName $args[0] -Password password -FilePath /bin/sh -Arguments $args[1]", Environment.UserName, "-c \"echo started > " + marker + "\"");

			// Polls up to 100 times at 100 ms intervals, about ten seconds in all, for the marker
			// file the started shell writes.
			for (var attempt = 0; attempt < 100 && !File.Exists(marker); attempt++)
			{
				Thread.Sleep(100);
			}
			Assert.True(File.Exists(marker));
			File.Delete(marker);
		}

		[Fact]
		public void SqlAccessToUnreachableServerEndsInError()
		{
			// Port 1 on the loopback address is expected to be unreachable, which surfaces as a
			// SqlException error with no output.
			var result = _session.Run("Check-SqlAccess -ServerInstance 'tcp:127.0.0.1,1' -Database master -TableName dbo.Users");

			Assert.Empty(result.Output);
			Assert.Contains(result.Errors, error => error.Contains("SqlException"));
		}
	}
}
