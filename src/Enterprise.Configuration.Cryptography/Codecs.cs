/*
 * Codecs turn stored bytes into their kept form and back, and Decode must undo Encode. The
 * transparent codec returns its input array unchanged, while the user-specific one protects it
 * with Windows DPAPI. The provider just holds one of each for callers to choose from.
 */
using System.Security.Cryptography;

namespace Enterprise.Configuration.Cryptography
{
    public interface ICryptographyCodec
    {
        byte[] Encode(byte[] data);

        byte[] Decode(byte[] data);
    }

    public sealed class TransparentCodec : ICryptographyCodec
    {
        public byte[] Encode(byte[] data)
        {
            return data;
        }

        public byte[] Decode(byte[] data)
        {
            return data;
        }
    }

    /// <summary>
    /// Data that only the current Windows user can decode (DPAPI); Windows only.
    /// </summary>
    public sealed class UserSpecificCryptographyCodec : ICryptographyCodec
    {
        public byte[] Encode(byte[] data)
        {
            // No extra entropy is used, so any process running as the same user can decode.
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        public byte[] Decode(byte[] data)
        {
            // Data protected under another user fails here with CryptographicException.
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }

    public sealed class CryptographyCodecProvider
    {
        public CryptographyCodecProvider(ICryptographyCodec transparent, ICryptographyCodec userSpecific)
        {
            Transparent = transparent;
            UserSpecific = userSpecific;
        }

        /// <summary>
        /// The codec of the file storage.
        /// </summary>
        public ICryptographyCodec Transparent { get; }

        public ICryptographyCodec UserSpecific { get; }
    }
}
