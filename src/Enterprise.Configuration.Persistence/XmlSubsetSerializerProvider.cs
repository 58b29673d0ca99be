/*
 * Sits between the file storage and XmlSerializersCache. The storage hands it a subset interface
 * and bytes, and it resolves the concrete class through SubsetTypeManager to pick the cached
 * serializer.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Enterprise.Common.XmlSerialization;
using Enterprise.Configuration.Subsets;

namespace Enterprise.Configuration.Persistence
{
    /// <summary>
    /// Turns a subset into XML and back, through the serializer of its concrete class.
    /// </summary>
    public sealed class XmlSubsetSerializerProvider
    {
        private readonly SubsetTypeManager _typeManager;
        private readonly XmlSerializersCache _serializersCache;

        public XmlSubsetSerializerProvider(SubsetTypeManager typeManager, XmlSerializersCache serializersCache)
        {
            _typeManager = typeManager;
            _serializersCache = serializersCache;
        }

        public byte[] Serialize(Type subsetType, object subset)
        {
            using (var stream = new MemoryStream())
            {
                GetSerializer(subsetType).Serialize(stream, subset);
                // ToArray copies only the written bytes, whatever the stream's position.
                return stream.ToArray();
            }
        }

        public object Deserialize(Type subsetType, byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                return GetSerializer(subsetType).Deserialize(stream);
            }
        }

        private XmlSerializer GetSerializer(Type subsetType)
        {
            // XmlSerializer cannot serialize an interface, so the serializer is built for the
            // concrete class; a subset type missing from SubsetTypeManager throws here.
            return _serializersCache.GetSerializer(_typeManager.GetImplementationType(subsetType));
        }
    }
}
