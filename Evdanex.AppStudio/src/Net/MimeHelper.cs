/*
 * Converts text to and from MIME forms: encoded words (Base64 "B" or quoted-printable "Q") for
 * headers, quoted-printable and 8-bit bodies, and loose Base64. It also extracts header fields,
 * splits address lists and wraps long body lines. Every encoder and decoder looks up its charset
 * through GetEncodingSafe, which rewrites loose charset names before asking System.Text.Encoding.
 * DecodeString finds encoded words with a shared regex and passes each one to Decode, which picks
 * Base64 or the quoted-printable parser; GetHeaderField hands its result to DecodeString. The
 * class keeps no state besides the logger, the compiled regexes and the Latin-1 encoding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Evdanex.AppStudio;

namespace Evdanex.AppStudio.Net
{
    /// <summary>
    /// Various methods related to MIME
    /// </summary>
    public class MimeHelper
    {
        static readonly NLog.Logger Log = NLog.LogManager.GetLogger(nameof(MimeHelper));

        /// <summary>
        /// Encodes the contents of a UTF-8 string into Base64
        /// </summary>
        /// <param name="text">a string in UTF-8 format</param>
        /// <param name="charset">charset encoding to use</param>
        /// <param name="skipIfAscii">TRUE to skip encoding and return as is if all characters are valid ASCII [code 32..127]</param>
        /// <returns>a string containing Base64-encoded content</returns>
        public static string EncodeBase64(string text, string charset = "utf-8", bool skipIfAscii = false)
        {
            // Null and empty input return an empty string with no =?...?= wrapper.
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            if(skipIfAscii)
            {
                // With skipIfAscii, text whose every char is in 32..127 is returned unchanged; one
                // control or non-ASCII char forces the whole text to be encoded.
                if (text.All(c => c >= 32 && c <= 127)) return text;
            }

            var enc = GetEncodingSafe(charset);
            return EncodeBase64(text, enc);
        }

        /// <summary>
        /// A null or empty name falls back to defName, which itself defaults to utf-8. The name is
        /// rewritten through the alias rules below before lookup. On failure, a name starting with
        /// utf-8 still yields UTF-8; otherwise the error is logged and either defName's encoding is
        /// returned or the exception is rethrown.
        /// </summary>
        public static System.Text.Encoding GetEncodingSafe(string name, string defName = null, bool useDefaultOnFailure = false)
        {
            if(string.IsNullOrEmpty(defName))
            {
                defName = "utf-8";
            }

            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    name = defName;
                }

                // Four-digit code page names with or without a hyphen, e.g. "cp1252" or "CP-1252",
                // become "windows-1252".
                name = Regex.Replace(name, @"^cp-?([0-9]{4})$", "windows-$1", RegexOptions.IgnoreCase);

                // Only the hyphenated three-digit form is rewritten: "cp-850" becomes "cp850", and
                // "cp850" is left as is.
                name = Regex.Replace(name, @"^cp-([0-9]{3})$", "cp$1", RegexOptions.IgnoreCase);

                // Adds the missing hyphen, e.g. "utf8" becomes "utf-8" and "UTF16" becomes
                // "UTF-16".
                name = Regex.Replace(name, @"^utf([0-9]+)$", "utf-$1", RegexOptions.IgnoreCase);

                // Names such as "unicode-1-1" or "x-unicode-2-0" are all mapped to utf-16.
                name = Regex.Replace(name, @"^(x-)?unicode-[0-9]+-[0-9]+$", "utf-16", RegexOptions.IgnoreCase);

                // Only the exact numeric strings listed are replaced by other numeric strings. Any
                // other name passes through unchanged.
                switch (name)
                {
                    case "128":
                        name = "932";
                        break;
                    case "129":
                        name = "949";
                        break;
                    case "134":
                        name = "936";
                        break;
                    case "136":
                        name = "950";
                        break;
                    case "161":
                        name = "1253";
                        break;
                    case "162":
                        name = "1254";
                        break;
                    case "177":
                        name = "1255";
                        break;
                    case "178":
                        name = "1256";
                        break;
                    case "186":
                        name = "1257";
                        break;
                    case "204":
                        name = "1251";
                        break;
                    case "222":
                        name = "874";
                        break;
                    case "238":
                        name = "1250";
                        break;
                }

                // An all-digit name is looked up as a code page number; everything else is looked
                // up by name. A digit string too long for int makes int.Parse throw, which lands
                // in the catch below.
                if (Regex.IsMatch(name, @"^[0-9]+$"))
                {
                    return System.Text.Encoding.GetEncoding(int.Parse(name));
                }
                else
                {
                    return System.Text.Encoding.GetEncoding(name);
                }
            }
            catch (Exception ex)
            {
                // The test uses the rewritten name, so "utf8" already reads "utf-8" here. Any name
                // starting with utf-8, in any case, falls back to UTF-8 without being logged.
                if (name != null && name.ToLower().StartsWith("utf-8")) return System.Text.Encoding.GetEncoding("utf-8");

                Log.Warn(ex, "Mime encoding error");

                if (useDefaultOnFailure)
                {
                    // This lookup is outside the try, so an unknown defName throws from here.
                    return System.Text.Encoding.GetEncoding(defName);
                }

                throw;
            }
        }

        /// <summary>
        /// Emits one =?charset?B?...?= word per line so each line stays within 76 chars. When the
        /// Base64 of the whole text is too long, it shortens the encoded prefix until it fits. It
        /// then recurses on the rest of the text on a folded continuation line.
        /// </summary>
        private static string EncodeBase64(string text, Encoding enc)
        {
            var sb = new StringBuilder();
            sb.Append("=?").Append(enc.WebName).Append("?B?");
            // Subtracts the prefix and the 2-char "?=" suffix; for WebName "utf-8" the prefix
            // "=?utf-8?B?" is 10 chars, so maxLength is 64.
            var maxLength = 76 - sb.Length - 2;
            var splitpos = text.Length;
            var str = Convert.ToBase64String(enc.GetBytes(text.Substring(0, splitpos)));
            while (str.Length > maxLength)
            {
                // Scales the cut by how far the Base64 overshoots, but always moves it back at
                // least one char so the loop ends. For example, 60 chars giving 80 Base64 chars
                // with maxLength 64 gives min(59, 60*64/80) = 48.
                splitpos = Math.Min(splitpos - 1, splitpos * maxLength / str.Length);
                // Keeps a surrogate pair together, since half a pair cannot be encoded as a
                // character on its own in either word.
                if (splitpos > 1 && char.IsHighSurrogate(text[splitpos - 1])) splitpos--;
                str = Convert.ToBase64String(enc.GetBytes(text.Substring(0, splitpos)));
            }
            sb.Append(str);
            sb.Append("?=");
            if (splitpos < text.Length)
            {
                // The line break plus leading space makes the next word a folded header line.
                sb.AppendLine().Append(" ").Append(EncodeBase64(text.Substring(splitpos), enc));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The trailing whitespace group lets DecodeString drop whitespace that separates two
        /// adjacent encoded words.
        /// </summary>
        static readonly Regex EncodedWord = new Regex(@"=\?(?<charset>[^?]+)\?(?<encoding>[^?]+)\?(?<encodedText>[^?]*)\?=(?<white>\s*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        public static string DecodeString(string text)
        {
            if (text == null) return null;

            var sb = new System.Text.StringBuilder();

            var i = 0;
            // i marks where the whitespace after the previous word begins; wsp marks where it
            // ends, and starts at -1 so any text before the first word is kept.
            var wsp = -1;
            foreach (Match m in EncodedWord.Matches(text))
            {
                // When the gap before this word is only the whitespace after the previous word,
                // wsp equals m.Index and the gap is dropped. So two adjacent words decode as
                // joined text, while " abc " between words is copied with its spaces.
                if (i < m.Index && wsp < m.Index)
                {
                    sb.Append(text.Substring(i, m.Index - i));
                }
                try
                {
                    sb.Append(Decode(
                        m.Groups["charset"].Value,
                        m.Groups["encoding"].Value,
                        m.Groups["encodedText"].Value
                    ));
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Mime error");
                    // A word that fails for any reason (bad charset, bad Base64, unknown encoding
                    // letter) is kept in its raw, trimmed form.
                    sb.Append(m.Value.Trim());
                }

                var ws = m.Groups["white"];
                // The whitespace after this word is not yet emitted; it goes out with the next gap
                // or with the tail.
                i = ws.Index;
                wsp = i + ws.Length;
            }

            if (i < text.Length)
            {
                sb.Append(text.Substring(i));
            }

            return sb.ToString();
        }

        private static string Decode(string charset, string encoding, string encodedText)
        {
            var enc = GetEncodingSafe(charset);

            // The encoding letter matches in either case; any other letter throws, and
            // DecodeString catches it.
            switch (encoding)
            {
                case "b":
                case "B":
                    return enc.GetString(Convert.FromBase64String(encodedText));
                case "q":
                case "Q":
                    return enc.GetString(FromQuotedPrintableString(encodedText, true));
                default:
                    throw new InvalidOperationException("Unknown encoding: " + encoding);
            }
        }

        /// <summary>
        /// Matches "=" followed by two hex digits, or by line breaks (a soft line break). An "="
        /// followed by anything else is not matched and is kept literally.
        /// </summary>
        static readonly Regex QpSpecial = new Regex(@"=((?<code>([0-9a-fA-F]{2}))|[\r\n]+)");

        /// <summary>
        /// Match indexes from the string are used directly as positions in the ASCII byte array.
        /// The copy therefore depends on each char giving exactly one byte.
        /// </summary>
        private static byte[] FromQuotedPrintableString(string encodedText, bool isQencoded)
        {
            if (isQencoded)
            {
                // Underscores are replaced before escapes are parsed, so an encoded "=5F" still
                // yields an underscore.
                encodedText = encodedText.Replace("_", " ");
            }

            var bytes = System.Text.Encoding.ASCII.GetBytes(encodedText);
            int i = 0;
            var buf = new List<byte>(bytes.Length);
            //unites escaped text and "Non-Hex Character Redundancy"
            //http://tools.ietf.org/html/rfc2045#section-6.7
            foreach (Match m in QpSpecial.Matches(encodedText))
            {
                while (i < m.Index)
                {
                    buf.Add(bytes[i++]);
                }

                var hexCode = m.Groups["code"].Value;
                if(hexCode.Length>0)
                {
                    // "=3D" gives byte 0x3D. A soft line break has no code group and adds nothing,
                    // which removes the break from the output.
                    buf.Add(Convert.ToByte(hexCode, 16));
                }                
                i = m.Index + m.Length;
            }
            while (i < bytes.Length)
            {
                buf.Add(bytes[i++]);
            }

            return buf.ToArray();
        }

        public static string DecodeQuotedPrintableString(string encodedText, string charset)
        {
            var enc = GetEncodingSafe(charset);

            // Body form: underscores are kept as they are.
            return enc.GetString(FromQuotedPrintableString(encodedText, false));
        }

        /// <summary>
        /// Finds the first line that begins with fieldName and a colon, in any case. The value runs
        /// until a line break followed by a non-whitespace char, so folded continuation lines stay
        /// in it. Returns null when the field is absent.
        /// </summary>
        public static string GetHeaderField(string fieldName, string headers, bool decode = true)
        {
            var res = headers;

            var m = Regex.Match(res, "^" + Regex.Escape(fieldName) + ":", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (m.Success)
            {
                // Only spaces after the colon are trimmed; tabs stay.
                res = res.Substring(m.Index + m.Length).TrimStart(' ');

                // find next header field
                m = Regex.Match(res, "[\r\n]+\\S");
                // Line breaks from folding stay in the value; DecodeString removes them only where
                // they fall between two encoded words.
                if (m.Success)
                {
                    res = res.Substring(0, m.Index);
                }

                if (decode)
                {
                    return DecodeString(res);
                }
                else
                {
                    return res;
                }
            }

            return null;
        }

        /// <summary>
        /// Splits on '\n' so each line keeps its '\r'. An over-long line is cut before the last
        /// '&lt;' within the limit, else the last space, else the last tab. The tail is inserted as
        /// the next line and is checked again on the next pass, so very long lines are cut
        /// repeatedly. A line with no cut point stays as it is and is logged. The body is rebuilt
        /// only if a cut was made.
        /// </summary>
        public static string WrapLinesLongerThan998(string mailBody)
        {
            var warnNotWrapped = false;
            var wasWrapped = false;
            var allLines = new List<string>(mailBody.Split('\n'));
            for (var i = 0; i < allLines.Count; i++)
            {
                var s = allLines[i];
                // The limit includes the trailing '\r'. A line of 999 chars is allowed only when
                // its last char is '\r', which leaves 998 content chars.
                if (s.Length > 999 || (s.Length == 999 && !s.EndsWith("\r")))
                {
                    // pos 0 is rejected because cutting there would leave an empty head and an
                    // unchanged tail, and the same line would be split forever.
                    var pos = s.LastIndexOf('<', 998);
                    if (pos <= 0)
                    {
                        pos = s.LastIndexOf(' ', 998);
                    }

                    if (pos <= 0)
                    {
                        pos = s.LastIndexOf('\t', 998);
                    }

                    if (pos > 0)
                    {
                        // The cut char starts the tail, so a '<' of a tag begins the next line.
                        allLines[i] = s.Substring(0, pos) + "\r";
                        var tail = s.Substring(pos);
                        allLines.Insert(i + 1, tail);
                        wasWrapped = true;
                    }
                    else
                    {
                        warnNotWrapped = true;
                    }
                }
            }

            if (warnNotWrapped)
            {
                Log.Warn("Cannot format HTML message: " + mailBody);
            }

            if (wasWrapped)
            {
                mailBody = string.Join("\n", allLines.ToArray());
            }

            return mailBody;
        }

        /// <summary>
        /// One parsed address, built by ParseAddressList from an entry string and the length of its
        /// name part.
        /// </summary>
        public class MailAddress
        {
            /// <summary>
            /// Splits s at nameLen. If the rest, with "&lt;&gt;" removed and trimmed, is in angle
            /// brackets, the two parts become DisplayName and Address. Otherwise the name part,
            /// trimmed, is the bare address. For "a b &lt;x&gt;" with nameLen 3 this gives "a b"
            /// and "x". A null s leaves both empty.
            /// </summary>
            internal MailAddress(string s, int nameLen)
            {
                if (s != null)
                {
                    var name = s.Substring(0, nameLen);
                    var address = s.Substring(nameLen).Trim();
                    address = address.Replace("<>", "").Trim();
                    if (address.StartsWith("<") && address.EndsWith(">"))
                    {
                        this.DisplayName = name;
                        this.Address = address.Substring(1, address.Length - 2);
                    }
                    else
                    {
                        this.Address = name.Trim();
                    }
                }
                if (this.DisplayName == null)
                    this.DisplayName = "";
                if (this.Address == null)
                    this.Address = "";
            }

            public string DisplayName { get; }
            public string Address { get; }
        }

        /// <summary>
        /// Walks the header one char at a time. Entries are split on ',' or ';' outside quotes.
        /// Quotes and backslash escapes are removed from display names, and text after the closing
        /// '&gt;' of an entry is ignored. Entries whose address starts with undisclosed-recipient:
        /// or undisclosed-recipients: are dropped. Null or blank input gives an empty list.
        /// </summary>
        public static List<MailAddress> ParseAddressList(string headerField)
        {
            var list = new List<MailAddress>();

            if (headerField == null) return list;

            var s = headerField.Trim();
            if (s.Length == 0)
            {
                return list;
            }

            // keepNextChar follows a backslash inside quotes; firstChar means '<' not yet seen;
            // isPreName means only whitespace so far in this entry; inName means '>' not yet seen.
            var keepNextChar = false;
            var isQuotedName = false;
            var firstChar = true;
            var nameLen = 0;
            bool isPreName = true;
            bool inName = true;

            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);

            // Flushes the buffer as one entry and resets nameLen; the caller resets the other
            // flags.
            void AddEmail()
            {
                var item = sb.ToString();
                if (!string.IsNullOrWhiteSpace(item))
                {
                    var ma = new MailAddress(item, nameLen);
                    var maLow = ma.Address.ToLowerInvariant();
                    if (!maLow.StartsWith("undisclosed-recipient:") && !maLow.StartsWith("undisclosed-recipients:"))
                    {
                        list.Add(ma);
                    }
                }
                sb.Clear();
                nameLen = 0;
            }

            foreach (var c in s)
            {
                if (isQuotedName)
                {
                    if (keepNextChar)
                    {
                        sb.Append(c);
                        // Inside quotes every char, spaces included, extends the name part.
                        if (firstChar) nameLen = sb.Length;
                        keepNextChar = false;
                    }
                    else if (c == '\\')
                    {
                        keepNextChar = true;
                    }
                    else if (c == '\"')
                    {
                        isQuotedName = false;
                    }
                    else
                    {
                        sb.Append(c);
                        if (firstChar) nameLen = sb.Length;
                    }
                }
                else if (c == '\"')
                {
                    // A quote after the closing '>' is ignored.
                    if (!inName) continue;
                    isQuotedName = true;
                    isPreName = false;
                }
                else if (c == ',' || c == ';')
                {
                    // Separators inside quotes go to the first branch, so a comma in a quoted name
                    // does not split the entry.
                    AddEmail();
                    isPreName = true;
                    firstChar = true;
                    inName = true;
                }
                else
                {
                    if (inName)
                    {
                        if (isPreName && char.IsWhiteSpace(c)) continue;

                        sb.Append(c);
                        isPreName = false;

                        if (c == '<') firstChar = false;
                        if (c == '>' && !firstChar) inName = false;
                        // Only non-whitespace moves nameLen, so spaces before '<' stay out of the
                        // name. With no '<' at all, nameLen covers the whole entry, which
                        // MailAddress then takes as the bare address.
                        if (firstChar && !char.IsWhiteSpace(c)) nameLen = sb.Length;
                    }
                }
            }

            // Flushes the entry after the last separator.
            AddEmail();

            return list;
        }

        /// <summary>
        /// Latin-1 maps each byte 0..255 to the char of the same code and back, so it recovers raw
        /// bytes from a string holding one byte per char.
        /// </summary>
        public static System.Text.Encoding EightBitEncoding { get; } = System.Text.Encoding.GetEncoding("ISO-8859-1");

        public static string DecodeEightBitString(string txt, string charset)
        {
            // For example, the chars "Ã©" (0xC3 0xA9) with charset utf-8 become "é".
            return GetEncodingSafe(charset).GetString(EightBitEncoding.GetBytes(txt));
        }

        /// <summary>
        /// Keeps printable ASCII bytes except '=', except '_' and '?' in Q mode, and except space
        /// when isSpaceEncoded is set. Every other byte becomes =XX in uppercase hex. Q mode also
        /// turns spaces into '_' and wraps the result in =?charset?Q?...?=.
        /// </summary>
        public static string EncodeQuotedPrintable(string text, bool isQencoded, string charset = null, bool isSpaceEncoded = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var enc = GetEncodingSafe(charset);
            var buf = new System.Text.StringBuilder();
            if (isQencoded)
            {
                buf.Append("=?").Append(enc.WebName).Append("?Q?");
            }

            foreach (var bch in enc.GetBytes(text))
            {
                if (bch >= 32 && bch < 128)
                {
                    var ch = (char)bch;
                    if ((ch != '=') && !(ch == '_' && isQencoded) && !(ch == '?' && isQencoded) && !(ch == ' ' && isSpaceEncoded))
                    {
                        // For "a b" in Q mode this gives "a_b"; with isSpaceEncoded it gives
                        // "a=20b", because the space already failed the test above.
                        if (isQencoded && ch == ' ') ch = '_';
                        buf.Append(ch);
                        continue;
                    }
                }
                buf.Append($"={bch:X2}");
            }

            if (isQencoded)
            {
                buf.Append("?=");
            }
            return buf.ToString();
        }

        /// <summary>
        /// True only when every UTF-8 byte is in 32..127, so tabs, line breaks or any non-ASCII
        /// char give false; an empty string gives true.
        /// </summary>
        public static bool GetIsPrintable(string text)
        {
            return GetEncodingSafe("utf-8").GetBytes(text).All(code => code >= 32 && code < 128);
        }

        /// <summary>
        /// Null gives an empty array. After a format error it tries the "=3D" repair, then up to
        /// three extra '=' pad chars. The pad chars are added cumulatively to the repaired string,
        /// if it was repaired. If every attempt fails, it returns the UTF-8 bytes of the input.
        /// </summary>
        public static byte[] ConvertFromBase64StringSafe(string s)
        {
            if (s == null) return Array.Empty<byte>();

            try
            {
                return Convert.FromBase64String(s);
            }
            catch (FormatException)
            {
                var original = s;
                if (s.Contains("=3D")) // probably unreplaced characters before converting
                {
                    s = s.Replace("=3D", "=");
                    try
                    {
                        return Convert.FromBase64String(s);
                    }
                    catch { }
                }

                for (int i = 0; i < 3; i++)
                {
                    s += "=";
                    try
                    {
                        return Convert.FromBase64String(s);
                    }
                    catch { }
                }
                // Not in Base64 encoding, use the UTF-8 bytes instead
                return Encoding.UTF8.GetBytes(original);
            }
        }
    }
}
