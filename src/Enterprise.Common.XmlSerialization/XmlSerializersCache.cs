using System;
using System.Collections.Concurrent;
using System.Xml.Serialization;

namespace Enterprise.Common.XmlSerialization
{
	public interface IXmlSerializersProvider
	{
		XmlSerializer CreateSerializer(Type type);
	}

	/// <summary>
	/// Makes one serializer a type and keeps it.
	/// </summary>
	public sealed class XmlSerializersCache
	{
		private readonly IXmlSerializersProvider _provider;
		private readonly ConcurrentDictionary<Type, XmlSerializer> _serializers = new ConcurrentDictionary<Type, XmlSerializer>();

		public XmlSerializersCache(IXmlSerializersProvider provider)
		{
			_provider = provider;
		}

		public XmlSerializer GetSerializer(Type type)
		{
			return _serializers.GetOrAdd(type, _provider.CreateSerializer);
		}
	}

	/// <summary>
	/// A Nullable&lt;T&gt; is serialized as its T.
	/// </summary>
	public sealed class NullableTypesSupportingXmlSerializersProvider : IXmlSerializersProvider
	{
		private readonly IXmlSerializersProvider _innerProvider;

		public NullableTypesSupportingXmlSerializersProvider(IXmlSerializersProvider innerProvider)
		{
			_innerProvider = innerProvider;
		}

		public XmlSerializer CreateSerializer(Type type)
		{
			return _innerProvider.CreateSerializer(Nullable.GetUnderlyingType(type) ?? type);
		}
	}

	/// <summary>
	/// Serializers are generated at run time; the name of a pregenerated serializers assembly is
	/// taken and not used.
	/// </summary>
	public sealed class StoredXmlSerializersProvider : IXmlSerializersProvider
	{
		public StoredXmlSerializersProvider(string serializersAssemblyName)
		{
		}

		public XmlSerializer CreateSerializer(Type type)
		{
			return new XmlSerializer(type);
		}
	}
}
