using System.IO;
using Evdanex.AppStudio.Runtime.Serialization;

namespace Evdanex.AppStudio.Extensions
{
    public static partial class ClassExtensions
    {
        /// <summary>
        /// The value in the binary serializer's format, uncompressed (for values stored in binary
        /// properties, e.g. parameter lists).
        /// </summary>
        public static byte[] Serialize<T>(this T value)
        {
            using (var mem = new MemoryStream())
            using (var bs = new BinarySerializer())
            {
                bs.WriteObjectWithoutTailAndCompression(mem, value);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// Reads a value written by <see cref="Serialize{T}"/>; null data gives the default.
        /// </summary>
        public static T Deserialize<T>(this byte[] data)
        {
            if (data == null)
                return default(T);
            using (var mem = new MemoryStream(data))
            using (var bs = new BinarySerializer())
                return (T)bs.ReadObjectWithoutTailAndCompression(mem);
        }

        /// <summary>
        /// Reads a list of names written by <see cref="Serialize{T}"/> (a string array).
        /// </summary>
        public static string[] Deserialize(byte[] data) => Deserialize<string[]>(data);
    }
}
