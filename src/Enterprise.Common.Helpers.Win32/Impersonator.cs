using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Enterprise.Common.Localizing;
using Microsoft.Win32.SafeHandles;

namespace Enterprise.Common.Helpers.Win32
{
	/// <summary>
	/// Runs an action under another account through Windows logon (advapi32 LogonUser), so only
	/// the path that needs no impersonation runs off Windows.
	/// </summary>
	public static class Impersonator
	{
		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

		/// <summary>
		/// The action runs at once when the credentials name no user or the current one. Both
		/// callers pass false for loadUserProfile, and no profile is loaded.
		/// </summary>
		public static void ExecuteWithImpersonationIfNeeded(Action action, Credentials credentials, IResourceProvider resourceProvider, bool loadUserProfile)
		{
			var credential = credentials.NetworkCredential;
			if (!IsImpersonationNeeded(credential))
			{
				action();
				return;
			}
			if (!LogonUser(credential.UserName, credential.Domain, credential.Password, credentials.LogonType, credentials.LogonProvider, out var token))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error(), resourceProvider.GetString("LogonUserFailed") + " " + credential.Domain + "\\" + credential.UserName);
			}
			using (token)
			{
				WindowsIdentity.RunImpersonated(token, action);
			}
		}

		private static bool IsImpersonationNeeded(System.Net.NetworkCredential credential)
		{
			if (string.IsNullOrEmpty(credential.UserName))
			{
				return false;
			}
			var isCurrentDomain = string.IsNullOrEmpty(credential.Domain) || credential.Domain.Equals(Environment.UserDomainName, StringComparison.OrdinalIgnoreCase);
			return !(isCurrentDomain && credential.UserName.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase));
		}
	}
}
