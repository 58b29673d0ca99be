/*
 * Hashes passwords with a random salt and checks a candidate against the stored string in constant
 * time. CreateHash and PasswordMatches share the iteration count, hash size and separator, so
 * changing Iterations or HashSize makes existing hashes stop matching.
 */
using System;
using System.Security.Cryptography;

namespace Enterprise.Configuration.Subsets.AdvancedProtection
{
    /// <summary>
    /// A password is kept as "salt:hash" in Base64, the hash being PBKDF2 with SHA-256.
    /// </summary>
    public static class PasswordServices
    {
        private const int SaltSize = 16;
        private const int HashSize = 32;
        private const int Iterations = 100000;
        private const char Separator = ':';

        public static string CreateHash(string password)
        {
            // A fresh salt on each call, so one password gives a different string every time.
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            return Convert.ToBase64String(salt) + Separator + Convert.ToBase64String(Hash(password, salt));
        }

        /// <summary>
        /// An empty hash matches no password.
        /// </summary>
        public static bool PasswordMatches(string password, IAdvancedProtectionSubset subset)
        {
            var parts = (subset.PasswordHash ?? string.Empty).Split(Separator);
            if (parts.Length != 2)
            {
                return false;
            }
            // FixedTimeEquals does not stop at the first differing byte. A malformed Base64 part
            // throws FormatException rather than returning false.
            return CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
        }

        private static byte[] Hash(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        }
    }
}
