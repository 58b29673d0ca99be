# Derives a log filter, a compliance version cmdlet and a named pipe check from the module's bases,
# then runs them. Run it in the PowerShell that the README starts: ./examples/DerivedCmdlets.ps1
Add-Type -ReferencedAssemblies (Get-Module Enterprise.Automation).Path, ([PSObject].Assembly.Location) -TypeDefinition @'
using System.Collections.Generic;
using System.Management.Automation;
using Enterprise.Automation;
using Enterprise.Automation.LogsFiltering;
using Enterprise.Configuration.Transport;

public enum ExampleComponent { Core, Scanner }

[Cmdlet(VerbsCommon.Get, "ExampleLog")]
public class GetExampleLogCommand : FilterLogCmdletBase
{
    protected override IEnumerable<int> IncludedComponentsIds { get { return null; } }
    protected override IEnumerable<int> ExcludedComponentsIds { get { return new[] { (int)ExampleComponent.Scanner }; } }
    protected override string DefaultProductLogSearchPattern { get { return "*.log"; } }
    protected override ILogEntryParser GetLogEntryParser() { return new ServiceLogEntryParser<ExampleComponent>(); }
}

public class ExampleComplianceProvider : IComplianceInformationProvider
{
    public string GetCompliancePackageVersion() { return "1.0.0"; }
}

[Cmdlet(VerbsCommon.Get, "ExampleCompliancePackageVersion")]
public class GetExampleCompliancePackageVersionCommand : GetCompliancePackageVersionCommandBase
{
    protected override void CreateContainer() { }
    protected override IComplianceInformationProvider CreateComplianceInformationProvider() { return new ExampleComplianceProvider(); }
}

[Cmdlet(VerbsDiagnostic.Test, "ExampleProductPipes")]
public class TestExampleProductPipesCommand : CheckNamedPipesFromUserCommandBase
{
    public TestExampleProductPipesCommand() : base(new[] { "ExampleService" }, new[] { "/example/public" }) { }
}
'@
Import-Module -Assembly ([GetExampleLogCommand].Assembly)

$log = Join-Path ([IO.Path]::GetTempPath()) 'example-service.log'
"2026-12-13 10:00:00.000`tmain`t1`tInfo`tCore`tJob 1 started",
"2026-12-13 10:00:01.000`tmain`t1`tError`tScanner`tJob 2 failed",
"2026-12-13 10:00:02.000`tmain`t1`tWarning`tCore`tJob 3 started" | Set-Content $log
Get-ExampleLog $log -Severity Warning
Get-ExampleLog $log -UniqueBody -Merge -OutObjects | Select-Object Body, Count

Get-ExampleCompliancePackageVersion

# The scanner prints, a line a pipe, the process and the shared memory name of a net.pipe address.
$line = 'ExampleService pid: 1 net.pipe:E' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes('net.pipe://+/example/public/'))
$scanner, $arguments = if ($IsWindows) { 'cmd.exe', "/c echo $line" } else { '/bin/sh', "-c ""echo '$line'""" }
try
{
    Test-ExampleProductPipes -PipesScannerProgram $scanner -PipesScannerProgramArguments $arguments -WarningAction SilentlyContinue
}
catch
{
    "Pipe check failed: " + $_.Exception.Message.Split("`n")[0]
}
Remove-Item $log
