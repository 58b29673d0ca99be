/*
 * Stores configuration subsets as files. FileStorageFactory gives each subset a FileSubsetStorage
 * at the folder plus its storage name. Writing serializes to XML, encodes with the transparent
 * codec and writes the file; reading runs the same steps backward. The parameters object bundles
 * the serializer, codecs and logger that every storage shares, and the skeleton factory only
 * passes requests on to another factory.
 */
using System;
using System.IO;
using Enterprise.Common.Logging;
using Enterprise.Configuration.Cryptography;
using Enterprise.Configuration.Persistence;

namespace Enterprise.Configuration.Storage
{
    public interface ISubsetStorageFactory
    {
        ISubsetStorage Create(Type subsetType, string storageName);
    }

    public interface ISubsetStorage
    {
        /// <summary>
        /// Null when the subset was never saved.
        /// </summary>
        object Read();

        void Write(object subset);
    }

    public sealed class SerializableConfigurationStorageFactoryParameters
    {
        public SerializableConfigurationStorageFactoryParameters(XmlSubsetSerializerProvider serializerProvider, CryptographyCodecProvider codecProvider, IComponentLogger configurationLogger)
        {
            SerializerProvider = serializerProvider;
            CodecProvider = codecProvider;
            ConfigurationLogger = configurationLogger;
        }

        public XmlSubsetSerializerProvider SerializerProvider { get; }

        public CryptographyCodecProvider CodecProvider { get; }

        public IComponentLogger ConfigurationLogger { get; }
    }

    /// <summary>
    /// Keeps each subset in a file of its own in the folder, made on the first save.
    /// </summary>
    public sealed class FileStorageFactory : ISubsetStorageFactory
    {
        private readonly string _folder;
        private readonly SerializableConfigurationStorageFactoryParameters _parameters;

        public FileStorageFactory(string folder, SerializableConfigurationStorageFactoryParameters parameters)
        {
            _folder = folder;
            _parameters = parameters;
        }

        public ISubsetStorage Create(Type subsetType, string storageName)
        {
            // Makes a new storage object on each call, holding only the path, type and shared
            // parameters. For example, storage name AdvancedProtection.xml under folder C:\Config
            // gives C:\Config\AdvancedProtection.xml.
            return new FileSubsetStorage(Path.Combine(_folder, storageName), subsetType, _parameters);
        }

        private sealed class FileSubsetStorage : ISubsetStorage
        {
            private readonly string _path;
            private readonly Type _subsetType;
            private readonly SerializableConfigurationStorageFactoryParameters _parameters;

            public FileSubsetStorage(string path, Type subsetType, SerializableConfigurationStorageFactoryParameters parameters)
            {
                _path = path;
                _subsetType = subsetType;
                _parameters = parameters;
            }

            public object Read()
            {
                // No file means the subset was never saved; the null lets the caller fall back to
                // defaults.
                if (!File.Exists(_path))
                {
                    return null;
                }
                // Decoding comes before deserializing, the reverse of Write's order.
                var data = _parameters.CodecProvider.Transparent.Decode(File.ReadAllBytes(_path));
                return _parameters.SerializerProvider.Deserialize(_subsetType, data);
            }

            public void Write(object subset)
            {
                // Creates the folder on the first save; it does nothing when the folder already
                // exists.
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var data = _parameters.SerializerProvider.Serialize(_subsetType, subset);
                // The whole file is replaced in one call.
                File.WriteAllBytes(_path, _parameters.CodecProvider.Transparent.Encode(data));
                // The log entry follows the write, so it is made only when the write did not
                // throw.
                _parameters.ConfigurationLogger.Write(EventSeverity.Comment, "Written " + _path);
            }
        }
    }

    /// <summary>
    /// Hands every storage request on to the inner factory.
    /// </summary>
    public sealed class SubsetStorageFactorySkeleton : ISubsetStorageFactory
    {
        /// <summary>
        /// Each call is forwarded unchanged, so the storage returned is the inner factory's.
        /// </summary>
        private readonly ISubsetStorageFactory _innerFactory;

        public SubsetStorageFactorySkeleton(ISubsetStorageFactory innerFactory)
        {
            _innerFactory = innerFactory;
        }

        public ISubsetStorage Create(Type subsetType, string storageName)
        {
            return _innerFactory.Create(subsetType, storageName);
        }
    }
}
