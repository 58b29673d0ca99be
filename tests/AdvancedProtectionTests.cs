/*
 * Drives the password-protection and audit cmdlets through a PowerShellSession. It checks their
 * exact console text, the audit settings XML they write, and how Get-Log reads audit CSV files.
 * xUnit creates a new instance for each test, and both the constructor and Dispose delete the
 * Configuration and logs folders under the module folder. Each test therefore starts with no
 * password and no audit logs.
 */
using System;
using System.IO;
using Xunit;

namespace Enterprise.Automation.Tests
{
	/// <summary>
	/// The cmdlets keep their settings and read their logs next to the dll, so these tests run one
	/// at a time in this class and remove both folders.
	/// </summary>
	public class AdvancedProtectionTests : IDisposable
	{
		/// <summary>
		/// Output is compared whole, so these texts must match the cmdlets' messages exactly.
		/// </summary>
		private const string PasswordSet = "Пароль успешно установлен. Защита по паролю включена.";
		private const string WrongPassword = "Пароль неверный!";

		private static readonly string ConfigurationFolder = Path.Combine(PowerShellSession.ModuleFolder, "Configuration");
		private static readonly string LogsFolder = Path.Combine(PowerShellSession.ModuleFolder, "logs");

		private readonly PowerShellSession _session = new PowerShellSession();

		public AdvancedProtectionTests()
		{
			DeleteFolders();
		}

		public void Dispose()
		{
			_session.Dispose();
			DeleteFolders();
		}

		private static void DeleteFolders()
		{
			foreach (var folder in new[] {ConfigurationFolder, LogsFolder})
			{
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
		}

		[Fact]
		public void PasswordGuardsAuditUntilReset()
		{
			Assert.Equal(new[] {PasswordSet}, _session.Run("Set-Password -Password secret").Output);
			// A second Set-Password with a different password is refused. StartsWith lets the
			// message carry more text after the refusal.
			Assert.StartsWith("Пароль уже установлен!", Assert.Single(_session.Run("Set-Password -Password other").Output));

			Assert.Equal(new[] {"Аудит включен."}, _session.Run("Enable-Audit -Password secret").Output);
			// Enable-Audit records its state in AdvancedLoggingSettings.xml, and -Disable rewrites
			// the same element to false.
			Assert.Contains("<IsAdvancedLoggingEnabled>true</IsAdvancedLoggingEnabled>", ReadAuditSettings());
			Assert.Equal(new[] {"Аудит выключен."}, _session.Run("Enable-Audit -Password secret -Disable").Output);
			Assert.Contains("<IsAdvancedLoggingEnabled>false</IsAdvancedLoggingEnabled>", ReadAuditSettings());

			Assert.Equal(new[] {"Пароль сброшен. Защита по паролю выключена."}, _session.Run("Reset-Password -Password secret").Output);
			// After a reset, a new password can be set again and gives the success message.
			Assert.Equal(new[] {PasswordSet}, _session.Run("Set-Password -Password another").Output);
		}

		[Fact]
		public void WrongPasswordChangesNothing()
		{
			// Only the password is needed here, so the result is ignored.
			_session.Run("Set-Password -Password secret");

			Assert.Equal(new[] {WrongPassword}, _session.Run("Enable-Audit -Password wrong").Output);
			Assert.Equal(new[] {WrongPassword}, _session.Run("Reset-Password -Password wrong").Output);
			Assert.Equal(new[] {WrongPassword}, _session.Run("Get-Log -Password wrong").Output);

			// None of the three wrong-password calls wrote the settings file, and the right
			// password still works after them.
			Assert.False(File.Exists(Path.Combine(ConfigurationFolder, "AdvancedLoggingSettings.xml")));
			Assert.Equal(new[] {"Аудит включен."}, _session.Run("Enable-Audit -Password secret").Output);
		}

		[Fact]
		public void WithoutProtectionCmdletsOnlySaySo()
		{
			Assert.Equal(new[] {"Чтобы включать/выключать аудит сначала включите режим защиты и установите пароль."}, _session.Run("Enable-Audit -Password any").Output);
			Assert.Equal(new[] {"Режим доступа по паролю уже был отключен ранее или не включался."}, _session.Run("Reset-Password -Password any").Output);
			Assert.Equal(new[] {"Для возможности чтения журнала аудита включите режим защиты и установите пароль."}, _session.Run("Get-Log -Password any").Output);
			// With no password set, none of the cmdlets created the Configuration folder.
			Assert.False(Directory.Exists(ConfigurationFolder));
		}

		[Fact]
		public void GetLogReadsAuditFilesSortedAndFiltered()
		{
			_session.Run("Set-Password -Password secret");
			Directory.CreateDirectory(LogsFolder);
			// Each file starts with this header row, which the reader skips.
			const string header = "Time,Type,Result,Subject,User,Setting,Bases,Mode,Settings,Threat\n";
			// Only the first two files are read, since nothing from other.csv appears in any
			// expected output. The threat field is quoted because it holds a comma, and its
			// doubled quotes read back as Trojan, "X". The blank line at the end of the second
			// file is skipped.
			File.WriteAllText(Path.Combine(LogsFolder, "service_advanced_protection.csv"), header +
				"12/13/2026 10:15:00,Scan,Allowed,1,admin,,,,,\n" +
				"12/13/2026 10:05:00,Threat,Blocked,2,user,,,,,\"Trojan, \"\"X\"\"\"\n");
			File.WriteAllText(Path.Combine(LogsFolder, "advanced_protection_old.csv"), header +
				"12/12/2026 23:00:00,Setting,Allowed,3,admin,Mode,,,,\n\n");
			File.WriteAllText(Path.Combine(LogsFolder, "other.csv"), header + "12/11/2026 09:00:00,Other,Allowed,4,admin,,,,,\n");
			// Each returned record becomes EventType|ThreatDescription text, so the output can be
			// compared as strings.
			const string show = " | ForEach-Object { $_.EventType + '|' + $_.ThreatDescription }";

			// The default order is ascending by time across files: Setting at 12/12 23:00, then
			// Threat at 10:05 and Scan at 10:15 on 12/13.
			Assert.Equal(new[] {"Setting|", "Threat|Trojan, \"X\"", "Scan|"}, _session.Run("Get-Log -Password secret" + show).Output);
			Assert.Equal(new[] {"Scan|", "Threat|Trojan, \"X\"", "Setting|"}, _session.Run("Get-Log -Password secret -Sorting Descending" + show).Output);
			// The filter matches admin regardless of case but not as a prefix: ADMIN keeps the two
			// admin rows, while adm keeps none.
			Assert.Equal(new[] {"Setting|", "Scan|"}, _session.Run("Get-Log -Password secret -Filter ADMIN" + show).Output);
			Assert.Empty(_session.Run("Get-Log -Password secret -Filter adm" + show).Output);
		}

		private static string ReadAuditSettings()
		{
			return File.ReadAllText(Path.Combine(ConfigurationFolder, "AdvancedLoggingSettings.xml"));
		}
	}
}
