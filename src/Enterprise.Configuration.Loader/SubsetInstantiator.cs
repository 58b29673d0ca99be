/*
 * Builds a subset object for a subset interface. The storage named by SubsetTypeManager is read
 * first, and a fresh instance of the concrete class stands in when nothing was stored.
 */
using System;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.Subsets;

namespace Enterprise.Configuration.Loader
{
    public sealed class SubsetInstantiator
    {
        private readonly ISubsetStorageFactory _storageFactory;
        private readonly SubsetTypeManager _typeManager;

        public SubsetInstantiator(ISubsetStorageFactory storageFactory, SubsetTypeManager typeManager)
        {
            _storageFactory = storageFactory;
            _typeManager = typeManager;
        }

        /// <summary>
        /// Set after construction; it must be set before Instantiate meets a subset with no stored
        /// data.
        /// </summary>
        public DefaultSubsetsProvider DefaultSubsetsProvider { get; set; }

        /// <summary>
        /// The stored subset, else the default one.
        /// </summary>
        public object Instantiate(Type subsetType)
        {
            return _storageFactory.Create(subsetType, _typeManager.GetStorageName(subsetType)).Read()
                   ?? DefaultSubsetsProvider.CreateDefault(subsetType);
        }
    }

    public sealed class DefaultSubsetsProvider
    {
        private readonly SubsetTypeManager _typeManager;

        public DefaultSubsetsProvider(SubsetTypeManager typeManager)
        {
            _typeManager = typeManager;
        }

        public object CreateDefault(Type subsetType)
        {
            // Activator needs a public parameterless constructor on the concrete class.
            return Activator.CreateInstance(_typeManager.GetImplementationType(subsetType));
        }
    }
}
