/*
 * Declares the concrete cmdlets the tests load from this assembly, each filling in the hooks of a
 * base class from the module. The service-log cmdlet turns its component parameters into integer
 * ids and reads entries with a parser over TestComponent. The compliance cmdlet keeps
 * ServerAddress in CreateContainer and builds its provider from it. The pipe check passes its
 * allowed process and pipe address to its base.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using Enterprise.Automation.LogsFiltering;
using Enterprise.Configuration.Transport;

namespace Enterprise.Automation.Tests
{
	// The cmdlets that a product module derives from the bases; the tests run them by name.
	public enum TestComponent
	{
		/// <summary>
		/// Declaration order gives Core, Scanner and Updater the ids 0, 1 and 2 that the component
		/// filters receive.
		/// </summary>
		Core,
		Scanner,
		Updater
	}

	[Cmdlet(VerbsCommon.Get, "TestServiceLog")]
	public class GetTestServiceLogCommand : FilterLogCmdletBase
	{
		[Parameter]
		public TestComponent[] IncludedComponents { get; set; }

		[Parameter]
		public TestComponent[] ExcludedComponents { get; set; }

		/// <summary>
		/// Each boxed enum value unboxes to its underlying int. A parameter that is not set stays
		/// null.
		/// </summary>
		protected override IEnumerable<int> IncludedComponentsIds => IncludedComponents?.Cast<int>();
		protected override IEnumerable<int> ExcludedComponentsIds => ExcludedComponents?.Cast<int>();
		/// <summary>
		/// When -Path is a folder, only files matching this pattern are read, so a .txt file in the
		/// folder is skipped.
		/// </summary>
		protected override string DefaultProductLogSearchPattern => "*.log";

		protected override ILogEntryParser GetLogEntryParser()
		{
			return new ServiceLogEntryParser<TestComponent>();
		}
	}

	[Cmdlet(VerbsCommon.Get, "TestCompliancePackageVersion")]
	public class GetTestCompliancePackageVersionCommand : GetCompliancePackageVersionCommandBase
	{
		private string _container;

		protected override void CreateContainer()
		{
			// The provider reads _container, so it carries the address only if the base calls
			// CreateContainer before CreateComplianceInformationProvider.
			_container = ServerAddress;
		}

		protected override IComplianceInformationProvider CreateComplianceInformationProvider()
		{
			return new ComplianceInformationProvider(_container);
		}

		private sealed class ComplianceInformationProvider : IComplianceInformationProvider
		{
			private readonly string _serverAddress;

			public ComplianceInformationProvider(string serverAddress)
			{
				_serverAddress = serverAddress;
			}

			public string GetCompliancePackageVersion()
			{
				return "1.2.3 from " + _serverAddress;
			}
		}
	}

	[Cmdlet(VerbsDiagnostic.Test, "TestProductPipes")]
	public class TestTestProductPipesCommand : CheckNamedPipesFromUserCommandBase
	{
		public TestTestProductPipesCommand()
			: base(new[] {"ProductService"}, new[] {"/product/open"})
		{
		}
	}
}
