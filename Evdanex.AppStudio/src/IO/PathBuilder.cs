using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Evdanex.AppStudio.IO
{
    /// <summary>
    /// File names and storage keys built from user or server text.
    /// </summary>
    public static class PathBuilder
    {
        /// <summary>
        /// Characters no file name may hold on any of the platforms (Windows is the strictest),
        /// with the control characters.
        /// </summary>
        private static readonly char[] ReservedFileNameChars = "<>:\"/\\|?*".ToCharArray()
            .Concat(Enumerable.Range(0, 32).Select(i => (char)i))
            .Concat(Path.GetInvalidFileNameChars())
            .Distinct()
            .ToArray();

        /// <summary>
        /// Drops the characters a file name cannot hold; the rest of the name stays as it is.
        /// </summary>
        public static string RemoveReserved(string fileName)
        {
            if (fileName == null)
                return null;
            var sb = new StringBuilder(fileName.Length);
            foreach (var c in fileName)
            {
                if (Array.IndexOf(ReservedFileNameChars, c) < 0)
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes one path part so that it is a single valid file or folder name: reserved
        /// characters and '%' become %XX (hex of the character), so different parts never escape
        /// to the same name. "." and ".." are escaped too, so a part never leaves its folder.
        /// </summary>
        public static string EscapePathPart(string part)
        {
            if (part == null)
                throw new ArgumentNullException(nameof(part));
            if (part == "." || part == "..")
                return part.Replace(".", "%2E");
            var sb = new StringBuilder(part.Length);
            foreach (var c in part)
            {
                if (c == '%' || Array.IndexOf(ReservedFileNameChars, c) >= 0)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Combines a base path (used as given) with parts that are escaped one by one
        /// (<see cref="EscapePathPart"/>).
        /// </summary>
        public static string CombineWithEscape(string basePath, params string[] parts)
        {
            var result = basePath ?? string.Empty;
            foreach (var part in parts)
                result = Path.Combine(result, EscapePathPart(part));
            return result;
        }

        /// <summary>
        /// Returns <paramref name="fileName"/> when <paramref name="isAvailable"/> accepts it, else
        /// the first accepted of "name (1).ext", "name (2).ext", …
        /// </summary>
        public static string CalculateAvailableFileName(string fileName, Func<string, bool> isAvailable)
        {
            if (isAvailable == null)
                throw new ArgumentNullException(nameof(isAvailable));
            if (isAvailable(fileName))
                return fileName;

            var extension = Path.GetExtension(fileName) ?? string.Empty;
            var name = fileName == null ? string.Empty : fileName.Substring(0, fileName.Length - extension.Length);
            for (int i = 1; ; i++)
            {
                var candidate = $"{name} ({i}){extension}";
                if (isAvailable(candidate))
                    return candidate;
            }
        }

        /// <summary>
        /// Makes text usable as a partition or row key of an Azure table: '/', '\', '#', '?' and
        /// control characters, which keys cannot hold, become %XX.
        /// </summary>
        public static string EscapeAzureKey(string key)
        {
            if (key == null)
                return null;
            var sb = new StringBuilder(key.Length);
            foreach (var c in key)
            {
                if (c == '/' || c == '\\' || c == '#' || c == '?' || char.IsControl(c))
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Base64 text in the URL and file name safe alphabet: '+' becomes '-', '/' becomes '_'
        /// and the '=' padding is dropped.
        /// </summary>
        public static string Base64UriFriendly(string base64)
        {
            if (base64 == null)
                return null;
            return base64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
