/*
 * Holds a fixed table of the two known subset interfaces, each with its concrete class and storage
 * file name; both lookups read this one static table.
 */
using System;
using System.Collections.Generic;
using Enterprise.Configuration.Subsets.AdvancedProtection;

namespace Enterprise.Configuration.Subsets
{
    /// <summary>
    /// Maps a subset interface to its concrete class and to the name it is stored under.
    /// </summary>
    public sealed class SubsetTypeManager
    {
        private static readonly Dictionary<Type, (Type ImplementationType, string StorageName)> Subsets =
            new Dictionary<Type, (Type, string)>
            {
                {typeof(IAdvancedProtectionSubset), (typeof(AdvancedProtectionSubset), "AdvancedProtection.xml")},
                {typeof(IAdvancedLoggingSettingsSubset), (typeof(AdvancedLoggingSettingsSubset), "AdvancedLoggingSettings.xml")}
            };

        public Type GetImplementationType(Type subsetType)
        {
            // The indexer throws KeyNotFoundException for any type not in the table, such as a
            // concrete class passed in place of its interface.
            return Subsets[subsetType].ImplementationType;
        }

        public string GetStorageName(Type subsetType)
        {
            return Subsets[subsetType].StorageName;
        }
    }
}
