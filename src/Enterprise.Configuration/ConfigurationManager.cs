using Enterprise.Common.Logging;
using Enterprise.Configuration.Cryptography;
using Enterprise.Configuration.Loader;
using Enterprise.Configuration.Persistence;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.Subsets;
using Enterprise.Configuration.UpdateNotifications;

namespace Enterprise.Configuration
{
    /// <summary>
    /// T is a subset interface, such as IAdvancedProtectionSubset.
    /// </summary>
    public interface IConfigurationManager
    {
        T Load<T>();

        void Save<T>(T subset);
    }

    public sealed class ConfigurationManager : IConfigurationManager
    {
        private readonly IComponentLogger _logger;
        private readonly SubsetInstantiator _subsetInstantiator;
        private readonly ISubsetStorageFactory _storageFactory;
        private readonly SubsetUpdatingNotifier _notifier;
        private readonly SubsetTypeManager _typeManager;

        /// <summary>
        /// The codec and serializer providers serve the storage factory, which already holds them;
        /// the last argument is passed null and not used.
        /// </summary>
        public ConfigurationManager(IComponentLogger logger, CryptographyCodecProvider codecProvider, SubsetInstantiator subsetInstantiator,
                                    XmlSubsetSerializerProvider serializerProvider, ISubsetStorageFactory storageFactory,
                                    SubsetUpdatingNotifier notifier, SubsetTypeManager typeManager, object reserved)
        {
            _logger = logger;
            _subsetInstantiator = subsetInstantiator;
            _storageFactory = storageFactory;
            _notifier = notifier;
            _typeManager = typeManager;
        }

        /// <summary>
        /// The stored subset, else its defaults.
        /// </summary>
        public T Load<T>()
        {
            return (T)_subsetInstantiator.Instantiate(typeof(T));
        }

        public void Save<T>(T subset)
        {
            _storageFactory.Create(typeof(T), _typeManager.GetStorageName(typeof(T))).Write(subset);
            _logger.Write(EventSeverity.Info, "Saved " + typeof(T).Name);
            _notifier.NotifySubsetUpdated(typeof(T));
        }
    }
}
