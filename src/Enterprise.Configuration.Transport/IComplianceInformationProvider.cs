/*
 * Declares a source for the compliance package version string.
 */
namespace Enterprise.Configuration.Transport
{
	public interface IComplianceInformationProvider
	{
		string GetCompliancePackageVersion();
	}
}
