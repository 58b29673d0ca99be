using System;
using System.Linq;
using System.Management.Automation;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;

namespace Enterprise.Automation
{
	[Cmdlet(VerbsCommon.Get, "CurrentUserDisplayName")]
	public class GetCurrentUserDisplayNameCommand : CommandBase
	{
		protected override void Process()
		{
			// Active Directory errors are discarded by the empty loggers.
			var directoryEntryFactory = new DirectoryEntryFactory(new EmptyComponentLogger(), false, true);
			var resolver = new ActiveDirectoryPartitionResolver(directoryEntryFactory, new EmptyComponentLogger());
			if (resolver.IsActiveDirectoryAvailable)
			{
				// The user name is inserted into the LDAP filter unescaped.
				var queryResult = ActiveDirectoryHelper.QueryInCurrentDomain(directoryEntryFactory, resolver, string.Concat("(&(objectClass=user)(SAMAccountName=", Environment.UserName, "))"), new string[] {"displayName"});
				
				// A local logon has no account in the domain; SingleOrDefault throws only if several have this name.
				var displayName = queryResult.Items.SingleOrDefault()?.GetDisplayOrCommonName();
				// Falls back to the logon name when there is no account or its display name is empty.
				WriteObject(string.IsNullOrEmpty(displayName) ? Environment.UserName : displayName);
			}
			else
			{
				WriteObject(Environment.UserName);
			}
		}
	}
}
