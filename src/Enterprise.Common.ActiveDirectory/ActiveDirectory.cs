/*
 * Reads the domain's default naming context once from the directory root, then searches that
 * domain with an LDAP filter and reads names from the results. Every binding goes through
 * DirectoryEntryFactory, which fixes the authentication flags. The partition resolver and
 * QueryInCurrentDomain both bind through it, and the query uses the resolver's naming context as
 * its search root.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using Enterprise.Common.Logging;

namespace Enterprise.Common.ActiveDirectory
{
	/// <summary>
	/// Binds to directory paths. System.DirectoryServices works on Windows only; elsewhere each
	/// binding throws PlatformNotSupportedException.
	/// </summary>
	public sealed class DirectoryEntryFactory
	{
		private readonly AuthenticationTypes _authenticationTypes;

		public DirectoryEntryFactory(IComponentLogger logger, bool useSsl, bool useSecureAuthentication)
		{
			// The two options are OR'ed into one flag set: both true gives SecureSocketsLayer |
			// Secure, and both false gives None.
			_authenticationTypes = (useSsl ? AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.None)
				| (useSecureAuthentication ? AuthenticationTypes.Secure : AuthenticationTypes.None);
		}

		public DirectoryEntry Create(string path)
		{
			return new DirectoryEntry(path, null, null, _authenticationTypes);
		}
	}

	public sealed class ActiveDirectoryPartitionResolver
	{
		private readonly Lazy<string> _defaultNamingContext;

		public ActiveDirectoryPartitionResolver(DirectoryEntryFactory directoryEntryFactory, IComponentLogger logger)
		{
			// Lazy runs the lookup at most once. An ordinary failure is logged and null becomes
			// the cached value, so later reads neither retry nor log again.
			_defaultNamingContext = new Lazy<string>(() => ExceptionHandling.CriticalExceptionSafeHandle(() =>
			{
				using (var rootDse = directoryEntryFactory.Create("LDAP://RootDSE"))
				{
					return (string)rootDse.Properties["defaultNamingContext"].Value;
				}
			}, exception =>
			{
				logger.WriteException(exception);
				return null;
			}));
		}

		/// <summary>
		/// False, and the failure logged, when no domain answers.
		/// </summary>
		public bool IsActiveDirectoryAvailable
		{
			// Reading this forces the lookup; a null context and an empty one both count as
			// unavailable.
			get { return !string.IsNullOrEmpty(DefaultNamingContext); }
		}

		public string DefaultNamingContext
		{
			get { return _defaultNamingContext.Value; }
		}
	}

	public sealed class ActiveDirectoryQueryResult
	{
		public ActiveDirectoryQueryResult(SearchResult[] items)
		{
			Items = items;
		}

		public SearchResult[] Items { get; }
	}

	public static class ActiveDirectoryHelper
	{
		public static ActiveDirectoryQueryResult QueryInCurrentDomain(DirectoryEntryFactory directoryEntryFactory, ActiveDirectoryPartitionResolver resolver, string ldapFilter, string[] properties)
		{
			using (var domainEntry = directoryEntryFactory.Create("LDAP://" + resolver.DefaultNamingContext))
			using (var searcher = new DirectorySearcher(domainEntry, ldapFilter, properties.Concat(new[] {"cn"}).ToArray()))
			using (var results = searcher.FindAll())
			{
				// ToArray enumerates inside the using blocks, before the collection, searcher and
				// entry are disposed.
				return new ActiveDirectoryQueryResult(results.Cast<SearchResult>().ToArray());
			}
		}

		/// <summary>
		/// The displayName, else the cn.
		/// </summary>
		public static string GetDisplayOrCommonName(this SearchResult item)
		{
			var displayName = GetFirstValue(item, "displayName");
			return string.IsNullOrEmpty(displayName) ? GetFirstValue(item, "cn") : displayName;
		}

		private static string GetFirstValue(SearchResult item, string propertyName)
		{
			var values = item.Properties[propertyName];
			// Yields null for a missing property or for a first value that is not a string.
			return values.Count == 0 ? null : values[0] as string;
		}
	}
}
