/*
 * Hashes and checks passwords through SimpleHash with SHA512, generates random passwords from a
 * fixed character set, and masks password values in text. Null inputs give null or false and never
 * reach SimpleHash.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Evdanex.AppStudio.Security
{
	public static class Password
    {
        private const string PasswordCharacters = "QWERTYUPASDFGHJKLZXCVBNMqwrtyuopasdfghjkzxvbnm23456789@#$%";

        public static string ComputeHash(string password) => password == null ? null : SimpleHash.ComputeHash(password, "SHA512", null);

		public static byte[] ComputeHashBytes(string password)
		{
			var passwordHash = ComputeHash(password);
            // Relies on ComputeHash returning Base64, which is decoded here into raw bytes.
            return passwordHash == null ? null : Convert.FromBase64String(passwordHash);
		}

        public static bool VerifyHash(string password, string passwordHash) => password != null && passwordHash != null && SimpleHash.VerifyHash(password, "SHA512", passwordHash);

		public static string GeneratePassword(int length)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var sb = new StringBuilder(length);
                var buffer = new byte[4];
                for (int i = 0; i < length; i++)
                {
                    rng.GetBytes(buffer);
                    var value = BitConverter.ToUInt32(buffer, 0);
                    // Each character uses four random bytes reduced modulo the 58-character set.
                    // For example, a value of 120 gives 120 % 58 = 4, which is 'T'. A length of 0
                    // gives an empty string.
                    sb.Append(PasswordCharacters[(int)(value % (uint)PasswordCharacters.Length)]);
                }
                return sb.ToString();
            }
        }

        public const string Dots = "******";

        /// <summary>
        /// Replaces everything after "password:" or "password=" (any case) up to the next ';' with
        /// Dots, keeping the matched prefix as written. For example, "User=a;Password=x1;Db=d"
        /// becomes "User=a;Password=******;Db=d". Null or blank text is returned unchanged.
        /// </summary>
        public static string ObfuscateInText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;
            //Hide passwords from info or log file
            text = Regex.Replace(text, @"(?<prefix>password[:=])[^;]*", "${prefix}" + Dots, RegexOptions.IgnoreCase);
            return text;
        }
    }
}
