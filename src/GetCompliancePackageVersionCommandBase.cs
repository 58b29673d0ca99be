/*
 * Writes the compliance package version to the pipeline, using a provider that derived commands
 * build once per run in BeginProcessing.
 */
using Enterprise.Configuration.Transport;

namespace Enterprise.Automation
{
	using System.Management.Automation;

	public abstract class GetCompliancePackageVersionCommandBase : CommandBase
	{
		private IComplianceInformationProvider _complianceInformationProvider;

		[Parameter]
		public string ServerAddress { get; set; }

		protected abstract IComplianceInformationProvider CreateComplianceInformationProvider();

		protected abstract void CreateContainer();

		/// <summary>
		/// CreateContainer runs before CreateComplianceInformationProvider, so the provider can
		/// depend on what the container set up.
		/// </summary>
		protected override void BeginProcessing()
		{
			CreateContainer();
			_complianceInformationProvider = CreateComplianceInformationProvider();
		}

		protected override void Process()
		{
			WriteObject(_complianceInformationProvider.GetCompliancePackageVersion());
		}
	}
}
