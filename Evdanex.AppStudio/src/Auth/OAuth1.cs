using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Evdanex.AppStudio.Auth
{
    /// <summary>
    /// OAuth 1.0 request signing (RFC 5849, HMAC-SHA1) for links that carry their own
    /// authorization, such as the application links of the Auth activity.
    /// </summary>
    public static class OAuth1
    {
        private const string SignatureMethod = "HMAC-SHA1";
        private const string Version = "1.0";

        /// <summary>
        /// The URL with the query parameters of url and parameters, the oauth_* protocol
        /// parameters for consumerKey, and oauth_signature computed with consumerSecret (there is
        /// no token, so the token secret is empty).
        /// </summary>
        public static string CreateUrl(string method, Uri url, Dictionary<string, string> parameters, string consumerKey, string consumerSecret)
        {
            if (url == null) throw new ArgumentNullException(nameof(url));

            var all = new List<KeyValuePair<string, string>>();

            // Parameters already in the query of the URL are signed too.
            var query = url.Query.TrimStart('?');
            if (query.Length > 0)
            {
                foreach (var part in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = part.IndexOf('=');
                    var key = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                    var value = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                    all.Add(new KeyValuePair<string, string>(key, value));
                }
            }

            if (parameters != null)
                all.AddRange(parameters);

            all.Add(new KeyValuePair<string, string>("oauth_consumer_key", consumerKey ?? ""));
            all.Add(new KeyValuePair<string, string>("oauth_nonce", Guid.NewGuid().ToString("N")));
            all.Add(new KeyValuePair<string, string>("oauth_signature_method", SignatureMethod));
            all.Add(new KeyValuePair<string, string>("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()));
            all.Add(new KeyValuePair<string, string>("oauth_version", Version));

            // Sorted by encoded name, then encoded value.
            var normalized = string.Join("&", all
                .Select(p => new KeyValuePair<string, string>(Encode(p.Key), Encode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));

            var baseUrl = GetBaseStringUri(url);
            var signatureBase = method.ToUpperInvariant() + "&" + Encode(baseUrl) + "&" + Encode(normalized);
            var signingKey = Encode(consumerSecret ?? "") + "&";

            string signature;
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(signingKey)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }

            return baseUrl + "?" + normalized + "&oauth_signature=" + Encode(signature);
        }

        /// <summary>
        /// Scheme and host in lower case, the port only when it is not the default, the path, and
        /// no query or fragment.
        /// </summary>
        private static string GetBaseStringUri(Uri url)
        {
            var sb = new StringBuilder();
            sb.Append(url.Scheme.ToLowerInvariant()).Append("://").Append(url.Host.ToLowerInvariant());
            if (!url.IsDefaultPort)
                sb.Append(':').Append(url.Port);
            sb.Append(url.AbsolutePath);
            return sb.ToString();
        }

        /// <summary>
        /// RFC 3986 percent-encoding: everything but letters, digits and -._~ is encoded.
        /// </summary>
        private static string Encode(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            var sb = new StringBuilder(bytes.Length);
            foreach (byte b in bytes)
            {
                char c = (char)b;
                if (c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '-' || c == '.' || c == '_' || c == '~')
                    sb.Append(c);
                else
                    sb.Append('%').Append(((int)b).ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
