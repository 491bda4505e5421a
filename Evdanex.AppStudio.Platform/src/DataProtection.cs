/*
 * Encrypts and decrypts byte arrays with a Rijndael cipher whose key and IV are derived from the
 * caller's entropy. Protect and Unprotect build the cipher the same way, so data protected with
 * some entropy is recovered only with that same entropy. Both run the whole input through a
 * CryptoStream into memory.
 */
using System.IO;
using System.Security.Cryptography;

namespace Evdanex.AppStudio.Platform.Extensions
{
    class DataProtection : AppStudio.Extensions.IDataProtection
    {
        public byte[] Protect(byte[] userData, byte[] optionalEntropy = null)
        {
            RijndaelManaged alg = GetAlgorithm(optionalEntropy);

            ICryptoTransform enc = alg.CreateEncryptor(alg.Key, alg.IV);
            return InMemoryTransform(userData, enc);
        }

        public byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy = null)
        {
            RijndaelManaged alg = GetAlgorithm(optionalEntropy);

            ICryptoTransform dec = alg.CreateDecryptor(alg.Key, alg.IV);
            return InMemoryTransform(encryptedData, dec);
        }

        private static RijndaelManaged GetAlgorithm(byte[] optionalEntropy)
        {
            RijndaelManaged alg = new RijndaelManaged();
            // Key and IV come in order from one PBKDF2 stream. With RijndaelManaged's default
            // 256-bit key and 128-bit block, that is 32 key bytes and then 16 IV bytes, reproduced
            // exactly for the same entropy.
            Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes("", optionalEntropy ?? new byte[0]);
            alg.Key = rfc.GetBytes(alg.KeySize / 8);
            alg.IV = rfc.GetBytes(alg.BlockSize / 8);
            return alg;
        }

        private static byte[] InMemoryTransform(byte[] bytesToTransform, ICryptoTransform transform)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream flushes the final padded block into ms, so ToArray
                // must run after this using block ends.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(bytesToTransform, 0, bytesToTransform.Length);
                }
                return ms.ToArray();
            }
        }

    }
}
