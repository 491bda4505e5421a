using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evdanex.AppStudio.Security
{
    /// <summary>
    /// Salted hashes of text: the Base64 result holds the hash of text + salt followed by the
    /// salt, so <see cref="VerifyHash"/> needs only the text and the stored value.
    /// </summary>
    public static class SimpleHash
    {
        private const int MinSaltSize = 4;
        private const int MaxSaltSize = 8;

        /// <param name="plainText">The text to hash (UTF-8).</param>
        /// <param name="hashAlgorithm">MD5, SHA1, SHA256, SHA384 or SHA512 (case ignored);
        /// anything else means MD5.</param>
        /// <param name="saltBytes">The salt; null draws a random one of 4 to 8 bytes.</param>
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes)
        {
            if (plainText == null)
                throw new ArgumentNullException(nameof(plainText));

            if (saltBytes == null)
            {
                int saltSize = RandomNumberGenerator.GetInt32(MinSaltSize, MaxSaltSize + 1);
                saltBytes = new byte[saltSize];
                RandomNumberGenerator.Fill(saltBytes);
            }

            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] plainTextWithSaltBytes = plainTextBytes.Concat(saltBytes).ToArray();

            byte[] hashBytes;
            using (var hash = CreateAlgorithm(hashAlgorithm))
                hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

            return Convert.ToBase64String(hashBytes.Concat(saltBytes).ToArray());
        }

        /// <summary>
        /// True when <paramref name="hashValue"/> (from <see cref="ComputeHash"/> with the same
        /// algorithm) is the hash of <paramref name="plainText"/>. A value that is not Base64 or
        /// is too short to hold a salt gives false.
        /// </summary>
        public static bool VerifyHash(string plainText, string hashAlgorithm, string hashValue)
        {
            if (plainText == null || hashValue == null)
                return false;

            byte[] hashWithSaltBytes;
            try
            {
                hashWithSaltBytes = Convert.FromBase64String(hashValue);
            }
            catch (FormatException)
            {
                return false;
            }

            int hashSizeInBytes = GetHashSizeInBits(hashAlgorithm) / 8;
            if (hashWithSaltBytes.Length < hashSizeInBytes)
                return false;

            byte[] saltBytes = hashWithSaltBytes.Skip(hashSizeInBytes).ToArray();
            string expectedHashString = ComputeHash(plainText, hashAlgorithm, saltBytes);
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(hashValue),
                Encoding.ASCII.GetBytes(expectedHashString));
        }

        private static HashAlgorithm CreateAlgorithm(string hashAlgorithm)
        {
            switch (hashAlgorithm?.ToUpperInvariant())
            {
                case "SHA1": return SHA1.Create();
                case "SHA256": return SHA256.Create();
                case "SHA384": return SHA384.Create();
                case "SHA512": return SHA512.Create();
                default: return MD5.Create();
            }
        }

        private static int GetHashSizeInBits(string hashAlgorithm)
        {
            switch (hashAlgorithm?.ToUpperInvariant())
            {
                case "SHA1": return 160;
                case "SHA256": return 256;
                case "SHA384": return 384;
                case "SHA512": return 512;
                default: return 128;
            }
        }
    }
}
