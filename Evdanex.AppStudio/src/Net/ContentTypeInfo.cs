/*
 * Maps MIME content types to file extensions and display names, and reads and writes the file
 * metadata (name, extension, content type) that a data item holds through a file binding. A static
 * table, built once from an embedded mime.types resource plus a few extra entries, backs every
 * lookup, and each instance wraps one entry of that table. Instances come from Create or the
 * CreateAsync factories, which read the content type from the binding and fall back to matching
 * the file extension; only the DataItemProperty factory lets SetPropertyBinaryValueAsync write
 * anything. Separate static helpers parse Content-Type and Content-Disposition header values
 * together with their parameters.
 */
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Net
{
    public class ContentTypeInfo
    {
        /// <summary>
        /// Used only by ParseContentType, to log the fallback to DefaultContentType.
        /// </summary>
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Given to table entries that list no extension and to names not found in the table, so
        /// FileExtensions is never empty.
        /// </summary>
        private const String DefaultFileExtention = ".bin";

        /// <summary>
        /// General purpose content type if no other content type is suitable or available.
        /// </summary>
        public const String DefaultContentType = "application/octet-stream";

        /// <summary>
        /// Mapped to the ".mcapp" extension by the static constructor.
        /// </summary>
        public const String DataTypeEvdanexAppStudio = "application/evdanex-app-studio";


        /// <summary>
        /// One table entry: a MIME name and its extensions, each stored with a leading dot; the
        /// first extension counts as the primary one in GetContentTypesFromFileExtension.
        /// </summary>
        private class ContentType
        {
            public String Name { get; set; }

            private const String prefix = "!MIME.type.";
            /// <summary>
            /// Looks up a translation under the key prefix + Name and falls back to Name when there
            /// is no translator or no usable translation.
            /// </summary>
            public String GetDisplayName(Translator tr)
            {
                if (tr == null)
                    return Name;

                String s = tr[prefix + Name];
                // A null result, or a value that starts with "*" + prefix and ends with "*",
                // counts as a missing translation, so the raw MIME name is shown.
                if (s == null || (s.StartsWith("*" + prefix) && s.EndsWith("*")))
                    s = Name;
                return s;
            }

            public List<String> FileExtensions { get; } = new List<String>();
        }

        /// <summary>
        /// Keyed by exact, case-sensitive MIME name; it is filled only in the static constructor
        /// and read by all later lookups.
        /// </summary>
        private static readonly Dictionary<String, ContentType> name2ct = new  Dictionary<String, ContentType>();

        static ContentTypeInfo()
        {
            {
                // Each non-blank, non-# line is split on tabs and spaces: the first token is the
                // MIME name and each later token is an extension written without its dot, e.g.
                // "image/png png" gives the name "image/png" with extensions [".png"].
                using (StreamReader sr = new StreamReader(typeof(ContentTypeInfo).GetAssemblyManifestResourceStream("Evdanex.AppStudio.Resources.mime.types"), Encoding.UTF8))
                {
                    String line = null;
                    char[] splitters = new char[] { '\t', ' ' };
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line.Length <= 0)
                            continue;
                        if (line.StartsWith("#")) // komentarz
                            continue;

                        String[] items = line.Split(splitters, StringSplitOptions.RemoveEmptyEntries);
                        if (items.Length == 0)
                            continue;

                        ContentType ct = new ContentType() { Name = items[0] };
                        for (int i = 1; i < items.Length; i++)
                        {
                            String item = items[i];
                            ct.FileExtensions.Add("." + item);
                        }

                        if (ct.FileExtensions.Count == 0)
                        {
                            ct.FileExtensions.Add(DefaultFileExtention);
                        }

                        // If a name occurs more than once, the later line replaces the earlier
                        // entry.
                        name2ct[ct.Name] = ct;
                    }
                }
            }

            // niestandardowe rozszerzenia
            {
                // These entries are added after the resource is read, so they replace any resource
                // entry with the same name.
                ContentType ct = new ContentType() { Name = "application/ole" };
                ct.FileExtensions.Add(".ole");
                name2ct[ct.Name] = ct;

                ct = new ContentType() { Name = "image/x-evdanex-app-studio-image" };
                ct.FileExtensions.Add(".lasimage");
                name2ct[ct.Name] = ct;

                ct = new ContentType() { Name = DataTypeEvdanexAppStudio };
                ct.FileExtensions.Add(".mcapp");
                name2ct[ct.Name] = ct;

                // KnownNames is built last so it includes the extra entries; it is sorted with the
                // default string comparer and fixes the search order of
                // GetContentTypesFromFileExtension.
                List<String> names = new List<string>(name2ct.Keys);
                names.Sort();
                KnownNames = names;
            }
        }

        public static IReadOnlyList<String> KnownNames { get; }

        /// <summary>
        /// Never null once the constructor has run; it is either a shared table entry or a new
        /// entry made for an unknown name.
        /// </summary>
        private ContentType ct;

        /// <summary>
        /// Supplies the Translator used by DisplayName; when null, DisplayName is the raw MIME
        /// name.
        /// </summary>
        private MobileHost MobileHost;

        /// <summary>
        /// Resolves the name in three steps: exact table key, then "image/" + lowercased name (so
        /// "PNG" becomes "image/png" if that key exists), then a new entry with the name as given
        /// and ".bin". Null or empty resolves to DefaultContentType.
        /// </summary>
        private ContentTypeInfo(String name)
        {
            if (String.IsNullOrEmpty(name))
                name = DefaultContentType;
            name2ct.TryGetValue(name, out ct);
            if (ct == null)
            {
                name2ct.TryGetValue("image/" + name.ToLower(), out ct);
            }

            if (ct == null)
            {
                ct = new ContentType() { Name = name };
                ct.FileExtensions.Add(DefaultFileExtention);
            }
        }

        public string Name { get { return ct.Name; } }

        /// <summary>
        /// The prefix check ignores case, so "Image/PNG" counts as an image even though it is not a
        /// table key.
        /// </summary>
        public bool IsImage => ct.Name.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

        public String DisplayName { get { return ct.GetDisplayName(MobileHost?.Translator); } }

        /// <summary>
        /// Returns the list held by the shared table entry, so changes to it are seen by every
        /// instance of that type and by later lookups.
        /// </summary>
        public List<String> FileExtensions { get { return ct.FileExtensions; } }

        public DataItemProperty DataItemProperty { get; private set; }

        public DataItem DataItem { get; private set; }

        public IContentTypeFileBinding ContentTypeFileBinding { get; private set; }

        /// <summary>
        /// Uses the property's TypeInfoAsBinary metadata as the binding; this factory is the only
        /// place DataItemProperty is set, so only its instances can store binary values.
        /// </summary>
        public static async Task<ContentTypeInfo> CreateAsync(DataItemProperty dip)
        {
            IContentTypeFileBinding ctfb = dip.Metadata.TypeInfoAsBinary;
            var ret = await CreateAsync(dip.DataItem, ctfb);
            ret.DataItemProperty = dip;
            return ret;
        }

        public static Task<ContentTypeInfo> CreateFromFileAsync(DataItem di, String bindingName = null)
        {
            // szukamy powiązań...
            IContentTypeFileBinding ctfb = di.GetFileBinding(bindingName);
            return CreateAsync(di, ctfb);
        }

        /// <summary>
        /// With a null binding the content type stays null and the constructor turns it into
        /// DefaultContentType.
        /// </summary>
        private static async Task<ContentTypeInfo> CreateAsync(DataItem di, IContentTypeFileBinding ctfb)
        {
            // wyciągamy content type
            String contentType = null;
            if (ctfb != null)
            {
                contentType = await ctfb.ContentType.GetSerializedValueAsync(di).ConfigureAwait(false);

                // jak sie nie udało, to próbujemy po rozszerzeniu...
                if (String.IsNullOrEmpty(contentType))
                {
                    // GetContentTypesFromFileExtension never returns an empty list, so First()
                    // always has a value; a file with no usable extension gives
                    // DefaultContentType.
                    contentType = GetContentTypesFromFileExtension(await GetFileExtensionFromPropertyAsync(di, ctfb).ConfigureAwait(false)).First();
                }
            }

            return new ContentTypeInfo(contentType) { MobileHost = di.MobileHost, DataItem = di, ContentTypeFileBinding = ctfb };
        }



        /// <summary>
        /// Lowercases ext and compares it with stored extensions, which carry a leading dot, so
        /// ".JPG" matches but "jpg" does not. The first pass collects types whose primary extension
        /// matches, and the second pass adds types that list it anywhere, so primary matches come
        /// first, each group in KnownNames order. Null or unmatched input gives
        /// [DefaultContentType].
        /// </summary>
        public static List<String> GetContentTypesFromFileExtension(String ext)
        {
            List<String> ret = new List<string> ();
            if (ext != null)
            {
                ext = ext.ToLower();

                // najlepsze dopasowania rozszerzeń...
                for (int cnt = 0; cnt < KnownNames.Count; cnt++)
                {
                    ContentType ct = name2ct[KnownNames[cnt]];
                    if (ct.FileExtensions.FirstOrDefault()?.ToLower() == ext
                        && !ret.Contains(ct.Name))
                        ret.Add(ct.Name);
                }

                // przeszukiwanie po wszystkich rozszerzeniach (średnio efektywne)
                for (int cnt = 0; cnt < KnownNames.Count; cnt++)
                {
                    ContentType ct = name2ct[KnownNames[cnt]];
                    if (ct.FileExtensions.FirstOrDefault((e) => e.ToLower() == ext) != null
                        && !ret.Contains(ct.Name))
                        ret.Add(ct.Name);
                }
            }
            if (ret.Count == 0)
            {
                ret.Add(DefaultContentType);
            }
            return ret;
        }

        /// <summary>
        /// Returns the list of file extensions compatible with one of the content types given in the parameter.
        /// </summary>
        public static List<String> GetFileExtensionsFromContentTypes(params String[] contentTypes)
        {
            List<String> ret = new List<string>();
            foreach (String ct in contentTypes)
            {
                ContentTypeInfo cti = Create(ct);
                // Skips inputs that were resolved to another name, such as null or empty (which
                // becomes DefaultContentType) or a name matched through the "image/" fallback; an
                // unknown name still adds ".bin".
                if (cti.Name == ct)
                {
                    foreach (String ext in cti.FileExtensions)
                    {
                        if (!ret.Contains(ext))
                            ret.Add (ext);
                    }
                }
            }
            // The result has no duplicates and is sorted.
            ret.Sort();
            return ret;
        }

        /// <param name="name">Typ MIME, określający w jaki sposób należy traktować zawartość.</param>
        public static ContentTypeInfo Create(String name, MobileHost mh = null)
        {
            // Does no lookup through a binding; the name is resolved by the constructor alone.
            return new ContentTypeInfo(name) { MobileHost = mh };
        }

        /// <summary>
        /// Otrzymuje rozszerzenie pliku dla aktualnego powiązania. Kolejno: ContentType po FileName,
        /// ContentType po FileExtension, ContentType po Path - WebServiceFileBinding.
        /// </summary>
        public static async Task<String> GetFileExtensionFromPropertyAsync(DataItem di, IContentTypeFileBinding fb)
        {
            // Each source is tried only while the result is still empty; an exception while
            // reading the Path value is ignored and leaves the result empty.
            String defExt = null;
            if (fb != null)
            {
                // wyciągamy rozszerzenie pliku z nazwy...
                String filename = await fb.FileName.GetSerializedValueAsync(di).ConfigureAwait(false);
                if (!String.IsNullOrEmpty(filename))
                {
                    // Path.GetExtension keeps the dot, e.g. "report.pdf" gives ".pdf".
                    defExt = Path.GetExtension(filename);
                }

                if (String.IsNullOrEmpty(defExt))
                {
                    // tylko rozszerzenie...
                    defExt = await fb.FileExtension.GetSerializedValueAsync(di).ConfigureAwait(false);
                }

                if (String.IsNullOrEmpty(defExt))
                {
                    FileBinding fob = fb as FileBinding;
                    if (fob != null)
                    {
                        try
                        {
                            filename = await di.GetStringAsync (fob.Path).ConfigureAwait(false);
                            if (!String.IsNullOrEmpty(filename))
                            {
                                defExt = Path.GetExtension(filename);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // z pustymi napisami problemy z wyszukiwaniem ikony...
            if (String.IsNullOrEmpty(defExt))
                defExt = null;

            return defExt;
        }





        /// <param name="file"></param>
        /// <param name="funcFileConverterAsync">If null, then no conversion is performed, the file is loaded as is.</param>
        public async Task SetPropertyBinaryValueAsync(SmartFile file, Func<SmartFile, Task<byte[]>> funcFileConverterAsync = null)
        {
            // No-op unless the instance was created from a DataItemProperty.
            if (DataItemProperty != null)
            {
                byte[] data;
                if (funcFileConverterAsync != null)
                {
                    // The converter supplies the stored bytes; without it the file is copied
                    // unchanged into memory.
                    data = await funcFileConverterAsync(file).ConfigureAwait(false);
                }
                else
                {
                    using (var mem = new MemoryStream())
                    {
                        using (var sRead = file.OpenStreamForRead())
                        {
                            // w FA mamy podany buffor na bajty, w UWP - nie...
                            await sRead.CopyToAsync(mem).ConfigureAwait(false);
                        }
                        data = mem.ToArray();
                    }
                }
                // Passes the file's name and a null content type, so SetPropertyMetadataAsync
                // picks the type from the extension.
                await SetPropertyBinaryValueAsync(data, file.Name, null).ConfigureAwait(false);
            }
        }

        public async Task SetPropertyBinaryValueAsync(Byte[] data, String filename = null, String newContentType = null)
        {
            if (DataItemProperty != null)
            {
                // Metadata is written before the value itself.
                await SetPropertyMetadataAsync(filename, newContentType).ConfigureAwait(false);
                // ustawiamy wartość pola...
                await DataItemProperty.SetValueAsync(data).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// When filename is null, only ContentType is written, with newContentType, which may be
        /// null.
        /// </summary>
        public async Task SetPropertyMetadataAsync(String filename, String newContentType = null)
        {
            if (ContentTypeFileBinding != null)
            {
                if (filename != null)
                {
                    String ext = Path.GetExtension(filename);
                    // A content type is inferred only when the binding's ContentType parameter is
                    // of type DataItem and the caller gave none.
                    if (ContentTypeFileBinding.ContentType.Type == MobileParameterType.DataItem
                        && String.IsNullOrEmpty(newContentType))
                    {
                        // jak modyfikujemy zawartość pola, to 
                        // dopasujemy content type do zawartości...
                        List<String> cts = GetContentTypesFromFileExtension(ext);
                        // The current type is kept if it is among the matches for the extension,
                        // otherwise the best match is used; e.g. if ".x" matches [A, B] and Name
                        // is B, B stays, and if Name is C, A is chosen.
                        if (cts.Contains(Name))
                            newContentType = Name;
                        else
                            newContentType = cts.First();
                    }

                    await ContentTypeFileBinding.FileName.SetValueAsync(DataItem, filename).ConfigureAwait(false);
                    await ContentTypeFileBinding.FileNameWithoutExtension.SetValueAsync(DataItem, Path.GetFileNameWithoutExtension(filename)).ConfigureAwait(false);
                    // The stored extension includes the dot, as returned by Path.GetExtension.
                    await ContentTypeFileBinding.FileExtension.SetValueAsync(DataItem, ext).ConfigureAwait(false);
                }

                await ContentTypeFileBinding.ContentType.SetValueAsync(DataItem, newContentType).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Otrzymuje oryginalną nazwę pliku dla aktualnego powiązania. Jeśli nazwa jest niedostępna,
        /// to jest tworzona na bazie ostatniej wartości w «Path».
        /// </summary>
        public async Task<String> GetFileNameAsync()
        {
            // FileName is tried first, then the last segment of the FileBinding Path value; an
            // exception while reading Path is ignored, and an empty result becomes null.
            String filename = null;
            IContentTypeFileBinding fb = ContentTypeFileBinding;
            DataItem di = DataItem;
            if (fb != null)
            {
                filename = await fb.FileName.GetSerializedValueAsync(di).ConfigureAwait(false);
                if (String.IsNullOrEmpty(filename))
                {
                    FileBinding fob = fb as FileBinding;
                    if (fob != null)
                    {
                        try
                        {
                            filename = await di.GetStringAsync(fob.Path).ConfigureAwait(false);
                            if (!String.IsNullOrEmpty(filename))
                            {
                                filename = Path.GetFileName(filename);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // bez pustych napisów...
            if (String.IsNullOrEmpty(filename))
                filename = null;

            return filename;
        }


        /// <summary>
        /// The main type of a header value and its parameters; duplicate parameter names keep the
        /// last value.
        /// </summary>
        public class ContentParameters
        {
            public String MainType { get; set; }
            public Dictionary<String, String> Parameters { get; } = new Dictionary<string, String>();
        }

        /// <summary>
        /// https://tools.ietf.org/html/rfc2047
        /// https://tools.ietf.org/html/rfc2183#section-2
        /// 
        /// https://tools.ietf.org/html/rfc1806#section-2.1
        /// </summary>
        public static ContentParameters ParseContentParameters(String contentType)
        {
            // contentType must not be null. Everything before the first ';' (or the whole string)
            // is the main type, trimmed, with blank replaced by DefaultContentType.
            Int32 i = contentType.IndexOf(';');
            ContentParameters cp = new ContentParameters()
            {
                MainType = (i >= 0 ? contentType.Substring(0, i) : contentType).Trim()
            };
            if (String.IsNullOrWhiteSpace(cp.MainType))
            {
                cp.MainType = ContentTypeInfo.DefaultContentType;
            }

            // On each pass i points at the ';' that ends the previous part; the loop stops when i
            // becomes -1, which also happens when a ';' is followed by no '=' anywhere later, so
            // "a; b" yields no parameters.
            while (i >= 0)
            {
                ++i;
                Int32 j = contentType.IndexOf('=', i);
                if (j < 0)
                {
                    i = -1;
                    continue;
                }
                String paramName = contentType.Substring(i, j - i).Trim();
                ++j;
                // obejście błędu w outlooku (upn=3D"...")...
                if (contentType.Length >= j + 3 && contentType.Substring(j, 3) == "3D\"")
                {
                    // A value starting with 3D" has the two characters skipped so parsing starts
                    // at the quote; upn=3D"x" gives x.
                    j += 2;
                }
                Boolean quot = false;
                Boolean quoted_pair = false;
                Boolean loop = true;
                StringBuilder result = new StringBuilder();
                // Quoted values end at the closing quote and keep inner spaces and ';'; a
                // backslash keeps the next character only if it is '"' or '\'. Unquoted values end
                // at ';' and skip leading whitespace; e.g. attachment; filename="a\"b.txt";
                // size=10 gives filename a"b.txt and size 10.
                while (loop && j < contentType.Length)
                {
                    Char c = contentType[j];
                    if (quot)
                    {
                        if (quoted_pair)
                        {
                            if (c == '"' || c == '\\')
                            {
                                result.Append(c);
                            }
                            quoted_pair = false;
                            ++j;
                            continue;
                        }
                        switch (c)
                        {
                            case '"':
                                // Jumps to the next ';' after the start of the parameter name so
                                // the outer loop resumes from there, or to -1 when there is none.
                                i = contentType.IndexOf(';', i);
                                loop = false;
                                break;
                            case '\\':
                                quoted_pair = true;
                                break;
                            default:
                                result.Append(c);
                                break;
                        }
                    }
                    else
                    {
                        switch (c)
                        {
                            case '"':
                                quot = true;
                                break;
                            case ';':
                                i = j;
                                loop = false;
                                break;
                            default:
                                if (result.Length == 0 && Char.IsWhiteSpace(c))
                                    break;
                                result.Append(c);
                                break;
                        }
                    }
                    ++j;
                }
                // The end of the string was reached without a terminator, so this is the last
                // parameter.
                if (loop)
                {
                    i = -1;
                }

                String paramValue = result.ToString();
                if (String.Compare(paramName, "name", StringComparison.OrdinalIgnoreCase) == 0)
                    paramValue = MimeHelper.DecodeString(paramValue);

                cp.Parameters[paramName] = paramValue;
            }
            return cp;
        }

        /// <summary>
        /// Funkcja pomocnicza do parsowania typu MIME. *Niestety*, 
        /// wymagana dlatego, że mono nie ma tej funkcji w «ContentType»...
        /// </summary>
        public static System.Net.Mime.ContentType ParseContentType(String contentType)
        {
            // The main type and parameters are parsed separately and then copied onto the
            // framework type one by one.
            ContentParameters cp = ParseContentParameters(contentType);

            System.Net.Mime.ContentType ret;
            try
            {
                ret = new System.Net.Mime.ContentType(cp.MainType);
            }
            catch (Exception e)
            {
                try
                {
                    // An invalid main type is logged and replaced by DefaultContentType; if even
                    // that fails, the first exception is thrown.
                    Log.Warn(e, $"Unknown ContentType '{cp.MainType}' using '{ContentTypeInfo.DefaultContentType}'");
                    cp.MainType = ContentTypeInfo.DefaultContentType;
                    ret = new System.Net.Mime.ContentType(cp.MainType);
                }
                catch
                {
                    throw e;
                }
            }

            foreach (String paramName in cp.Parameters.Keys)
            {
                ret.Parameters[paramName] = cp.Parameters[paramName];
            }

            return ret;
        }


        /// <summary>
        /// Funkcja pomocnicza do parsowania nagłówka Content-Disposition.
        /// </summary>
        public static ContentDisposition ParseContentDisposition(String disposition)
        {
            ContentParameters cp = ParseContentParameters(disposition);

            // Unlike ParseContentType there is no fallback, so an exception from the
            // ContentDisposition constructor reaches the caller.
            ContentDisposition ret = new ContentDisposition(cp.MainType);
            foreach (String paramName in cp.Parameters.Keys)
                ret.Parameters[paramName] = cp.Parameters[paramName];

            return ret;
        }
    }
}
