using System.Net;

namespace Enterprise.Common
{
	/// <summary>
	/// An account with the way Windows logs it on (LogonUser's logon type and provider).
	/// </summary>
	public sealed class Credentials
	{
		private const int LogonInteractive = 2;
		private const int LogonNewCredentials = 9;
		private const int ProviderDefault = 0;
		private const int ProviderWinNt50 = 3;

		private Credentials(NetworkCredential networkCredential, int logonType, int logonProvider)
		{
			NetworkCredential = networkCredential;
			LogonType = logonType;
			LogonProvider = logonProvider;
		}

		public NetworkCredential NetworkCredential { get; }

		public int LogonType { get; }

		public int LogonProvider { get; }

		/// <summary>
		/// The account is used for outbound access, Active Directory among it; the local identity stays.
		/// </summary>
		public static Credentials CreateActiveDirectoryAccessCredentials(NetworkCredential networkCredential)
		{
			return new Credentials(networkCredential, LogonNewCredentials, ProviderWinNt50);
		}

		/// <summary>
		/// The password is checked by a full local logon of the account.
		/// </summary>
		public static Credentials CreateCredentialsForValidation(NetworkCredential networkCredential)
		{
			return new Credentials(networkCredential, LogonInteractive, ProviderDefault);
		}
	}
}
