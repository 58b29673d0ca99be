/*
 * Runs the test cmdlets from DerivedCmdlets. One is the compliance version check. The other is a
 * named-pipe check whose scanner program is /bin/sh running a script written to a temporary file,
 * so the pipe list is whatever that script echoes.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Enterprise.Automation.Tests
{
	public class BasesTests : IDisposable
	{
		private readonly PowerShellSession _session = new PowerShellSession();
		private readonly string _scanner = Path.GetTempFileName();

		public void Dispose()
		{
			_session.Dispose();
			File.Delete(_scanner);
		}

		[Fact]
		public void CompliancePackageVersionComesFromProvider()
		{
			Assert.Equal(new[] {"1.2.3 from server1"}, _session.Run("Get-TestCompliancePackageVersion -ServerAddress server1").Output);
		}

		[Fact]
		public void PipeCheckKeepsProductProcessesOnly()
		{
			// The open pipe belongs to OtherTool rather than ProductService, so it is dropped and
			// the check reports that no pipe address holds /product/open.
			Assert.Contains(RunPipeCheck("OtherTool", "ProductService"), error => error.Contains("There is no pipe with address containing /product/open."));

			// The product's unsecure pipe is kept and resolved, which only Windows can do.
			Assert.Contains(RunPipeCheck("ProductService", "ProductService"), error => error.Contains("PlatformNotSupportedException"));
		}

		private string[] RunPipeCheck(string openPipeProcess, string securePipeProcess)
		{
			// Each echoed line reads as a process name, its pid and an encoded pipe address. The
			// last line names a device-path pipe instead.
			File.WriteAllText(_scanner,
				"echo '" + openPipeProcess + " pid: 10 " + Encode("net.pipe://+/product/open/") + "'\n" +
				"echo '" + securePipeProcess + " pid: 11 " + Encode("net.pipe://+/product/secure/") + "'\n" +
				"echo 'ProductService pid: 11 \\Device\\NamedPipe\\other'\n");
			return _session.Run("Test-TestProductPipes -PipesScannerProgram /bin/sh -PipesScannerProgramArguments $args[0]", _scanner).Errors;
		}

		private static string Encode(string address)
		{
			// Prefixes net.pipe:E to the Base64 form of the address's UTF-8 bytes.
			return "net.pipe:E" + Convert.ToBase64String(Encoding.UTF8.GetBytes(address));
		}
	}
}
