/*
 * Serializes object graphs to bytes or Base64, optionally encrypting them with a TripleDES key
 * derived from a password, and reads them back. It also encrypts and decrypts raw streams and
 * strings, and computes SHA-256 hashes. Every encrypting path goes through GetCryptoStream, which
 * returns the caller's stream unchanged when the password is null, so a null password means plain
 * serialized data. SerializeAsync and DeserializeAsync run WriteObjectAsync and ReadObjectAsync
 * over a MemoryStream, so both sides must use the same password.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Runtime.Serialization;
using Evdanex.AppStudio.Model;
using NLog;

namespace Evdanex.AppStudio.Security
{
    public class DataCryptor
    {
		private static readonly Logger Log = LogManager.GetLogger(nameof(DataCryptor));
		private static readonly byte[] Salt = UTF8Encoding.UTF8.GetBytes("Mobile@Connector");

        /// <summary>
        /// Derives the key and IV with PBKDF2 from the password and the fixed Salt. Both inputs are
        /// fixed, so the same password gives the same key and IV on every call, which is what lets
        /// a decryptor read what an earlier encryptor wrote.
        /// </summary>
        private static TripleDES GetCryptoServiceProvider(string password)
        {
            Rfc2898DeriveBytes rfcDb2 = new Rfc2898DeriveBytes(password, Salt);

            TripleDES tdLocal = TripleDES.Create();
            // 16 bytes makes a two-key TripleDES key. The IV takes the next 8 bytes of the same
            // derivation, which matches the 8-byte block size.
            tdLocal.Key = rfcDb2.GetBytes(16);
            tdLocal.IV = rfcDb2.GetBytes(8);
            return tdLocal;
        }

        /// <summary>
        /// Returns a decrypting stream for Read and an encrypting stream for Write. Any other mode
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static Stream GetCryptoStream(Stream s, CryptoStreamMode csm, string password, bool leaveOpen = true)
        {
            // A null password skips encryption entirely, and the caller gets its own stream back.
            if (password == null)
                return s;

            ICryptoTransform cryptor;
            switch (csm)
            {
                case CryptoStreamMode.Read:
                    cryptor = GetCryptoServiceProvider(password).CreateDecryptor();
                    break;
                case CryptoStreamMode.Write:
                    cryptor = GetCryptoServiceProvider(password).CreateEncryptor();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(csm), csm, null);
            }

            // Disposing a CryptoStream disposes the stream it wraps. The wrapper lets callers'
            // using blocks close the crypto layer while the caller's stream stays usable.
            if (leaveOpen)
                s = new NoDisposingWrappingStream(s);

            return new CryptoStream(s, cryptor, csm);
        }

        /// <summary>
        /// An empty stream to read, given where there is no data (a new instance each time, since
        /// the reader disposes it).
        /// </summary>
        public static Stream EmptyStream => new MemoryStream(Array.Empty<byte>(), false);

        public static Task<TResult> ReadObjectAsync<TResult>(MobileApplication app, Stream stream) => ReadObjectAsync<TResult>(app, stream, null);

        public static async Task<TResult> ReadObjectAsync<TResult>(MobileApplication app, Stream stream, string password) => (TResult)await ReadObjectAsync(app, stream, password).ConfigureAwait(false);

        /// <summary>
        /// With a password, the stream is read through a decrypting CryptoStream that is disposed
        /// here, while the caller's stream stays open. In both branches the serializer settings
        /// carry app.
        /// </summary>
        public static async Task<object> ReadObjectAsync(MobileApplication app, Stream stream, string password)
        {
            if (password == null)
            {
                using (var bs = new BinarySerializer())
                {
                    bs.Settings = new BinarySerializerSettings { MobileApplication = app };
                    return await bs.ReadObjectAsync(stream).ConfigureAwait(false);
                }
            }

            using (var s = GetCryptoStream(stream, CryptoStreamMode.Read, password))
            using (var bs = new BinarySerializer())
            {
                bs.Settings = new BinarySerializerSettings { MobileApplication = app };
                return await bs.ReadObjectAsync(s).ConfigureAwait(false);
            }
        }

		/// <summary>
		/// Decrypts source into destination. With a null password the bytes are copied as they are.
		/// </summary>
		public static async Task DecryptAsync(Stream source, string password, Stream destination)
		{
			using (var s = GetCryptoStream(source, CryptoStreamMode.Read, password))
				await s.CopyToAsync(destination).ConfigureAwait(false);
		}

		/// <summary>
		/// The final padded block is written only when the CryptoStream is disposed at the end of
		/// the using block, so destination is complete only once the task finishes.
		/// </summary>
		public static async Task EncryptAsync(Stream source, string password, Stream destination)
		{
			using (var s = GetCryptoStream(destination, CryptoStreamMode.Write, password))
				await source.CopyToAsync(s).ConfigureAwait(false);
		}

        /// <summary>
        /// Passes compress and threadSafe straight to the serializer. With a password, the
        /// serializer writes into an encrypting stream that is flushed and closed before returning,
        /// while the caller's stream stays open.
        /// </summary>
        public static async Task WriteObjectAsync(Stream stream, object graph, string password, Action responseFlush = null, bool compress = true, bool threadSafe = false)
        {
            if (password == null)
            {
                using (var bs = new BinarySerializer())
                    await bs.WriteObjectAsync(stream, graph, compress, threadSafe).ConfigureAwait(false);
                return;
            }

            using (var s = GetCryptoStream(stream, CryptoStreamMode.Write, password))
            using (var bs = new BinarySerializer())
                await bs.WriteObjectAsync(s, graph, compress, threadSafe).ConfigureAwait(false);
        }

        public static Task<TResult> DeserializeAsync<TResult>(string dataString, string password = null) => DeserializeAsync<TResult>(Convert.FromBase64String(dataString), password);

        /// <summary>
        /// Null data gives default(TResult), for example null for a reference type. No application
        /// is passed to the serializer settings.
        /// </summary>
        public static async Task<TResult> DeserializeAsync<TResult>(byte[] data, string password = null)
        {
            if (data == null)
                return default(TResult);

            using (var stream = new MemoryStream(data))
                return await ReadObjectAsync<TResult>(null, stream, password).ConfigureAwait(false);
        }

        public static Task<byte[]> SerializeAsync(object graph, bool compress) => SerializeAsync(graph, null, compress);

        public static async Task<byte[]> SerializeAsync(object graph, string password = null, bool compress = true)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // WriteObjectAsync has disposed its crypto stream by the time it returns, so the
                // last encrypted block is already in stream when ToArray runs.
                await WriteObjectAsync(stream, graph, password, null, compress, false).ConfigureAwait(false);
                return stream.ToArray();
            }
        }

        public static async Task<string> SerializeToBase64Async(object graph, string password = null, bool compress = true)
        {
            var data = await SerializeAsync(graph, password, compress).ConfigureAwait(false);
			return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Decodes the Base64 text, decrypts it and reads the result as text. With a null password
        /// the decoded bytes are read as text directly.
        /// </summary>
        internal static string Decrypt(string cryptedText, string password)
        {
            using (MemoryStream originalMemStream = new MemoryStream(Convert.FromBase64String(cryptedText)))
            using (Stream cryptoStream = GetCryptoStream(originalMemStream, CryptoStreamMode.Read, password))
            using (StreamReader sr = new StreamReader(cryptoStream))
                return sr.ReadToEnd();
        }

        internal static string Crypt(string text, string password)
        {
            using (MemoryStream originalMemStream = new MemoryStream())
            {
                // The writer is disposed first so its text reaches the crypto stream. Disposing
                // the crypto stream then writes the final block, and only after that does ToArray
                // see the full ciphertext.
                using (Stream cryptoStream = GetCryptoStream(originalMemStream, CryptoStreamMode.Write, password))
                using (TextWriter sw = new StreamWriter(cryptoStream))
                {
                    sw.Write(text);
                }
                return Convert.ToBase64String(originalMemStream.ToArray());
            }
        }

        /// <summary>
        /// Data shorter than a SHA-256 digest is returned as the same array. For example, 10 bytes
        /// come back unchanged, while 100 bytes become a 32-byte hash, so the result is never
        /// longer than 32 bytes.
        /// </summary>
        public static byte[] ComputeSimpleHash(byte[] data)
        {
            if (data.Length < 32) //SHA256 lenght
                return data;
            return ComputeHash(data);
        }

        public static byte[] ComputeHash(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        /// <summary>
        /// A negative maxLength hashes the stream to its end. Otherwise the stream is read through
        /// FixedLengthWrappingStream with maxLength.
        /// </summary>
        public static byte[] ComputeHash(Stream inputStream, int maxLength = -1)
        {
            using (var sha = SHA256.Create())
            {
                if (maxLength < 0)
                    return sha.ComputeHash(inputStream);

                using (var fixedLengthStream = new FixedLengthWrappingStream(inputStream, maxLength))
                    return sha.ComputeHash(fixedLengthStream);
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task.
        /// </summary>
        public static Task<byte[]> ComputeHashAsync(Stream inputStream, int maxLength = -1) => Task.FromResult(ComputeHash(inputStream, maxLength));

        /// <summary>
        /// Returns null when the file does not exist.
        /// </summary>
        public static async Task<byte[]> ComputeHashAsync(string fileName, int maxLength = -1)
        {
            FileInfo fi = new FileInfo(fileName);
            if (!fi.Exists)
                return null;
            using (var fs = fi.OpenRead())
                return await ComputeHashAsync(fs, maxLength).ConfigureAwait(false);
        }

        /// <summary>
        /// Hashes the compressed, unencrypted serialized bytes. The 32-byte digest becomes a
        /// 44-character Base64 string.
        /// </summary>
        internal static async Task<string> GetSignatureAsync(object graph) => Convert.ToBase64String(ComputeHash(await SerializeAsync(graph, null, true).ConfigureAwait(false)));

		/// <summary>
		/// Deep-copies item by writing it to memory and reading it back. A null item throws, and a
		/// read result that is not a T gives null.
		/// </summary>
		public static T CloneUsingSerialization<T>(T item) where T : class
        {
            using (Log.EnterMethod("CloneUsingSerialization"))
            {
                if (item == null)
                    throw new NullReferenceException("CloneUsingSerialization");

                using (var mem = new MemoryStream())
                using (var bs = new BinarySerializer())
                {
                    bs.WriteObjectWithoutTailAndCompression(mem, item);
                    // Writing leaves the position at the end, so the stream must be rewound before
                    // the read.
                    mem.Seek(0, SeekOrigin.Begin);
                    return bs.ReadObjectWithoutTailAndCompression(mem) as T;
                }
            }
        }
	}
}
