/*
 * Two fallback providers: one returns each key as its own text, the other an empty string for
 * every key.
 */
namespace Enterprise.Common.Localizing
{
	public interface IResourceProvider
	{
		string GetString(string key);
	}

	public sealed class ResourceProviderLoopback : IResourceProvider
	{
		public string GetString(string key)
		{
			return key;
		}
	}

	public sealed class EmptyResourceProvider : IResourceProvider
	{
		public string GetString(string key)
		{
			return string.Empty;
		}
	}
}
