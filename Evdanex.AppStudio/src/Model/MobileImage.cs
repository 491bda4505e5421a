/*
 * Holds one app image, either as raw raster bytes (Data with a DataType) or as a list of vector
 * paths (Paths), and moves it between file formats, bitmaps and themes. Import reads SVG or XPS
 * into paths, or copies other supported raster types into Data. Each loader clears the other
 * representation, so code elsewhere picks its branch by checking Paths first. Export, ToBitmap and
 * GetImageSizeFromData turn either form back into SVG text, raw bytes or a SkiaSharp bitmap, with
 * PaintPaths scaling vector paths to fit. Variants and TailoringRule let an image hold
 * alternatives chosen per tailoring data, and CreateAsync builds images from data item values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml;
using System.Xml.XPath;
using Evdanex.AppStudio.Net;
using Evdanex.AppStudio.Runtime;
using NLog;
using Evdanex.AppStudio.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Diagnostics;
using System.ComponentModel;
using SkiaSharp;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.IO;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    [DebuggerDisplay("{Name}")]
    public class MobileImage : ITemplate
    {
        /// <summary>
        /// Shared by every instance; used only by ToBitmap to log a decode or paint failure before
        /// it falls back to the error image.
        /// </summary>
        private static Logger Log = LogManager.GetLogger("MobileImage");

        public const string DataTypeOLE = "application/ole";
        public const string DataTypePdf = "application/pdf";
        public const string DataTypeEvdanexAppStudioImage = "image/x-evdanex-app-studio-image";
        public const string DataTypePng = "image/png";
        public const string DataTypeJpeg = "image/jpeg";
        public const string DataTypeBmp = "image/bmp";
        public const string DataTypeTiff = "image/tiff";
        public const string DataTypeGif = "image/gif";
        public const string DataTypeSVG = "image/svg+xml";
        public const string DataTypeXPS = "application/vnd.ms-xpsdocument";
        public const string DataTypeOXPS = "application/oxps";

        public const string Name_DefaultLogo = "!DefaultLogo";
        public const string Name_DefaultButton = "!DefaultButton";
        public const string Name_DefaultTile_Prefix = "!DefaultTile:";
        public const string Name_DefaultTile_App_Large = "!DefaultTile:App.Large";
        public const string Name_DefaultTile_App_Wide = "!DefaultTile:App.Wide";
        public const string Name_DefaultTile_Start_Large = "!DefaultTile:Start.Large";
        public const string Name_DefaultTile_Start_Wide = "!DefaultTile:Start.Wide";
        public const string Name_DefaultTile_Start_Medium = "!DefaultTile:Start.Medium";
        public const string Name_DefaultTile_Start_Small = "!DefaultTile:Start.Small";

        /// <summary>
        /// Fallback edge length in pixels, used when a vector image has no finite Width or Height
        /// and no size was requested, and as the size of the error image.
        /// </summary>
        private const int InteractiveIconSize = 24;

        /// <summary>
        /// NaN means no known width; AspectRation, Export, PaintPaths and the size helpers each
        /// test for a finite value before using it.
        /// </summary>
        [DataMember, DefaultValue(double.NaN)]
        public double Width { get; set; } = double.NaN;

        [DataMember, DefaultValue(double.NaN)]
        public double Height { get; set; } = double.NaN;

        public MobileImage()
        {
        }

        /// <summary>
        /// Builds a single-path vector image from path data; when fill is null the path gets the
        /// default theme selector brush, so it follows light or dark mode when painted.
        /// </summary>
        public MobileImage(int width, int height, string path, 
            MobileBrush fill = null)
        {
            Width = width;
            Height = height;
            Paths = new Path[] { new Path { Data = path, Fill = fill ?? MobileThemeSelectorBrush.CreateDefault() } };
        }

        /// <summary>
        /// An image whose content is at source: for ImageType.Url the name of a resource embedded
        /// in one of the application's assemblies (or a file path), read here when found; an image
        /// whose source is not found stays without data.
        /// </summary>
        public MobileImage(ImageType type, string source)
        {
            // Source and Name are both set to the source string, so TemplateKey and GetImage see
            // the resource name even when nothing is loaded.
            Source = source;
            Name = source;
            if (type == ImageType.Url && source != null)
            {
                // The content type is guessed from the extension alone, e.g. "logo.svg" leads
                // Import into SetPathsFromSVG.
                var contentTypes = ContentTypeInfo.GetContentTypesFromFileExtension(System.IO.Path.GetExtension(source));
                // OpenSource may return null; the using block accepts that, and the stream is
                // disposed after Import has read it.
                using (var stream = OpenSource(source))
                {
                    if (stream != null)
                    {
                        Import(stream, contentTypes);
                    }
                }
            }
        }

        /// <summary>
        /// Looks in every loaded non-dynamic assembly for a manifest resource with exactly this
        /// name and returns the first match; only when none has it is the string tried as a file
        /// path. Returns null when neither exists, and the caller owns and must dispose the stream.
        /// </summary>
        static Stream OpenSource(string source)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies are skipped before GetManifestResourceStream is called on
                // them.
                if (assembly.IsDynamic)
                {
                    continue;
                }
                var stream = assembly.GetManifestResourceStream(source);
                if (stream != null)
                {
                    return stream;
                }
            }
            return File.Exists(source) ? File.OpenRead(source) : null;
        }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public byte[] Data { get; set; }

        [DataMember]
        public string DataType { get; set; }
        
        [DataMember]
        public Path[] Paths { get; set; }
        
        /// <summary>
        /// Width divided by Height, e.g. 48 by 24 gives 2; NaN when either dimension is not a
        /// finite number.
        /// </summary>
        public double AspectRation
        {
            get
            {
                if (!Width.IsFiniteNumber() || !Height.IsFiniteNumber())
                {
                    return double.NaN;
                }
                return this.Width / this.Height;
            }
        }

        /// <summary>
        /// Replaces the image with the raw bytes read from the stream's current position to its
        /// end. Paths is cleared because Paths != null is what makes other methods treat the image
        /// as vector, and the size is reset to NaN since it is not read from the bytes. DataType is
        /// set before copying, so if CopyTo throws the image is left with that type and no Data.
        /// </summary>
        public void SetData(Stream stream, string dataType)
        {
            Data = null;
            DataType = dataType;
            using (var msm = new MemoryStream())
            {
                stream.CopyTo(msm);
                Data = msm.ToArray();
            }
            Paths = null;
            Width = double.NaN;
            Height = double.NaN;
        }

        /// <summary>
        /// Loads an SVG document into Paths. The size comes from the last two viewBox numbers, e.g.
        /// "0 0 24 24" gives 24 by 24; a viewBox not split into exactly four parts by single spaces
        /// leaves Width and Height unchanged.
        /// </summary>
        public void SetPathsFromSVG(Stream stream)
        {
            var xDocument = XDocument.Load(stream);
            var xNamespace  = xDocument.Root.GetDefaultNamespace();
            var viewBox = xDocument.Root.Attribute("viewBox");
            if (viewBox != null)
            {
                string[] parts = viewBox.Value.Split(' ');
                if (parts.Length == 4)
                {
                    Width = double.Parse(parts[2], CultureInfo.InvariantCulture);
                    Height = double.Parse(parts[3], CultureInfo.InvariantCulture);
                }
            }
            // XPath needs a prefix for the default SVG namespace, so "ns" is bound to the root's
            // default namespace; "//ns:path" then finds path elements at any depth.
            var xNamespaceManager = new XmlNamespaceManager(new NameTable());
            xNamespaceManager.AddNamespace("ns", xNamespace.NamespaceName);
            var paths = new List<Path>();
            foreach (var xPath in xDocument.Root.XPathSelectElements("//ns:path", xNamespaceManager))
            {
                // Only the d attribute and the resolved fill are kept from each path; other
                // attributes such as transforms are not read.
                string data = xPath.Attribute("d").Value;
                var path = new Path { Data = data };
                string sColor = GetPathColor(xPath);
                if (sColor != null)
                {
                    // A fill of "none" becomes a transparent brush rather than null, so it counts
                    // as a colour and stops DiscoverPathsColors from repainting the paths.
                    if(sColor == "none")
                    {
                        path.Fill = MobileSolidColorBrush.Transparent;
                    }
                    else
                    {
                        path.Fill = new MobileSolidColorBrush(sColor);
                    }
                }
                paths.Add(path);
            }
            DiscoverPathsColors(paths);
            Paths = paths.ToArray();
            // Clearing Data and DataType makes the image purely vector for Export and ToBitmap.
            Data = null;
            DataType = null;
        }

        /// <summary>
        /// Resolves a path's fill colour in this order: a style fill written as rgb() with
        /// percentages, then a fill attribute, then a color attribute, then the same search on the
        /// parent element. At the root, Parent is null, so the result is null when nothing is
        /// found.
        /// </summary>
        static string GetPathColor(XElement xPath)
        {
            if (xPath == null)
                return null;
            string sFill;
            if (GetPathStyle(xPath).TryGetValue("fill", out sFill))
            {
                // Only the percentage form matches, e.g. "rgb(100%, 50%, 0%)"; other style fill
                // values such as "#ff0000" are ignored here and the attributes are checked next.
                var m = Regex.Match(sFill, @"rgb[(]\s*(?<r>[0-9.]+)%\s*,\s*(?<g>[0-9.]+)%\s*,\s*(?<b>[0-9.]+)%\s*[)]");
                double r, g, b;
                if (m.Success && 
                    double.TryParse(m.Groups["r"].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out r) &&
                    double.TryParse(m.Groups["g"].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out g) &&
                    double.TryParse(m.Groups["b"].Value, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                {
                    // Percentages are clamped to 0..100 and scaled to 0..255 with truncation, so
                    // rgb(100%, 50%, 0%) gives 255, 127 and 0, returned as "#FF7F00".
                    if (r < 0) r = 0;
                    if (g < 0) g = 0;
                    if (b < 0) b = 0;
                    if (r > 100) r = 100;
                    if (g > 100) g = 100;
                    if (b > 100) b = 100;
                    return $"#{(int)(255d * r / 100d):X2}{(int)(255d * g / 100d):X2}{(int)(255d * b / 100d):X2}";
                }
            }
            var attribute = xPath.Attribute("fill");
            if (attribute != null)
                return attribute.Value;
            attribute = xPath.Attribute("color");
            if (attribute != null)
                return attribute.Value;
            return GetPathColor(xPath.Parent);
        }

        /// <summary>
        /// Parses a style attribute such as "fill:#000;stroke:none" into a map of trimmed keys and
        /// values. Parts without a colon and parts with an empty key are dropped, and a repeated
        /// key keeps its last value.
        /// </summary>
        static Dictionary<string, string> GetPathStyle(XElement xPath)
        {
            var styleMap = new Dictionary<string, string>();
            var style = xPath.Attribute("style");
            if (style == null)
            {
                return styleMap;
            }
            var styleParts = style.Value.Split(';');
            foreach (var stylePart in styleParts)
            {
                // Splitting into at most two pieces keeps any later colons inside the value.
                var pair = stylePart.Split(new char[] { ':' }, 2);
                if (pair.Length == 2)
                {
                    var key = pair[0].Trim();
                    if (key.Length > 0)
                    {
                        styleMap[key] = pair[1].Trim();
                    }
                }
            }
            return styleMap;
        }

        /// <summary>
        /// Reads vector paths from the first page of the first document in an XPS package. The
        /// ZipArchive is opened without leaveOpen, so disposing it also closes the caller's stream.
        /// When that page entry is absent an InvalidOperationException is thrown and Paths, Data
        /// and DataType stay unchanged.
        /// </summary>
        public void SetPathsFromXPS(Stream stream)
        {
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                string fpagePath = "Documents/1/Pages/1.fpage";
                ZipArchiveEntry fpageEntry = zip.GetEntry(fpagePath);
                if (fpageEntry != null)
                {
                    using (Stream fpageStream = fpageEntry.Open())
                    {
                        var xFpageDoc = XDocument.Load(fpageStream);
                        var xFpageNs = xFpageDoc.Root.GetDefaultNamespace();
                        var pathGeometries = new Dictionary<string, string>();
                        // The page's Width and Height attributes give the image size; a missing
                        // attribute leaves the previous value.
                        if (xFpageDoc.Root.Attribute("Width") != null)
                        {
                            Width = double.Parse(xFpageDoc.Root.Attribute("Width").Value, CultureInfo.InvariantCulture);
                        }
                        if (xFpageDoc.Root.Attribute("Height") != null)
                        {
                            Height = double.Parse(xFpageDoc.Root.Attribute("Height").Value, CultureInfo.InvariantCulture);
                        }
                        // Shared geometries come from external resource dictionaries named by
                        // Source. Each one is opened relative to the page entry, and every
                        // PathGeometry with Figures and an x:Key is stored by key, a later
                        // duplicate key replacing an earlier one.
                        var xFpageResources = xFpageDoc.Root.Elements(xFpageNs + "FixedPage.Resources");
                        if (xFpageResources != null)
                        {
                            foreach (var xFpageResourceDictionary in xFpageResources.Elements(xFpageNs + "ResourceDictionary"))
                            {
                                if (xFpageResourceDictionary.Attribute("Source") != null)
                                {
                                    string rdPath = xFpageResourceDictionary.Attribute("Source").Value;
                                    ZipArchiveEntry rdEntry = fpageEntry.GetRelativeEntry(rdPath);
                                    if (rdEntry != null)
                                    {
                                        using (Stream rdStream = rdEntry.Open())
                                        {
                                            var xRdDoc = XDocument.Load(rdStream);
                                            foreach (var xPathGeometry in xRdDoc.Root.Elements(xFpageNs + "PathGeometry"))
                                            {
                                                if (xPathGeometry.Attribute("Figures") != null)
                                                {
                                                    string data = xPathGeometry.Attribute("Figures").Value;
                                                    // The key attribute is in the namespace that the
                                                    // dictionary root binds to the prefix "x".
                                                    var xKey = xPathGeometry.Attribute(xRdDoc.Root.GetNamespaceOfPrefix("x") + "Key");
                                                    if (xKey != null)
                                                    {
                                                        pathGeometries[xKey.Value] = data;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        var paths1 = new List<Path>();
                        // Only Path elements directly under the page root are read, so paths
                        // nested inside other elements are not imported.
                        foreach (var xPath in xFpageDoc.Root.Elements(xFpageNs + "Path"))
                        {
                            string data = xPath.Attribute("Data").Value;
                            // A reference such as "{StaticResource G1}" is resolved by cutting the
                            // 16-character prefix and the closing brace, giving "G1". An unknown
                            // key makes TryGetValue set data to null, and that path is skipped.
                            if (data.StartsWith("{StaticResource ") && data.EndsWith("}"))
                            {
                                string pgKey = data.Substring(16, data.Length - 17);
                                pathGeometries.TryGetValue(pgKey, out data);
                            }
                            if (data != null)
                            {
                                var path = new Path();
                                path.Data = data;
                                // Fill and Stroke strings are passed to MobileSolidColorBrush as
                                // they appear, and StrokeThickness is parsed with the invariant
                                // culture.
                                if (xPath.Attribute("Fill") != null)
                                {
                                    path.Fill = new MobileSolidColorBrush(xPath.Attribute("Fill").Value);
                                }
                                if (xPath.Attribute("Stroke") != null)
                                {
                                    path.Stroke = new MobileSolidColorBrush(xPath.Attribute("Stroke").Value);
                                }
                                if (xPath.Attribute("StrokeThickness") != null)
                                {
                                    path.StrokeThickness = double.Parse(xPath.Attribute("StrokeThickness").Value, CultureInfo.InvariantCulture);
                                }
                                if (xPath.Attribute("RenderTransform") != null)
                                {
                                    // The transform string is stored unchanged; Export wraps it in
                                    // matrix() and RenderTransformValues splits it on commas.
                                    path.RenderTransform = xPath.Attribute("RenderTransform").Value;
                                }
                                paths1.Add(path);
                            }
                        }
                        DiscoverPathsColors(paths1);
                        Paths = paths1.ToArray();
                    }
                }
                else
                {
                    throw new InvalidOperationException($"Entry '{fpagePath}' not found.");
                }
            }
            Data = null;
            DataType = null;
        }

        /// <summary>
        /// Applies the default theme selector brush to every path, but only when no path has a
        /// fill; if even one path has a fill, paths without one keep null and PaintPaths then skips
        /// them.
        /// </summary>
        static void DiscoverPathsColors(List<Path> lista)
        {
            // se i path non hanno colori, mettiamo automagicamente il nostro colore
            bool blackFill = true;
            foreach (var p in lista)
            {
                if (p.Fill != null)
                {
                    blackFill = false;
                    break;
                }
            }
            if (!blackFill)
                return;
            foreach (var p in lista)
            {
                p.Fill = MobileThemeSelectorBrush.CreateDefault();
            }
        }

        /// <summary>
        /// Raster types accepted by the fallback branch of Import; SVG and the XPS types are listed
        /// too, but Import handles those before reaching the intersection.
        /// </summary>
        public static string[] ImportFileContentTypes { get; private set; }
            = new string[] { DataTypeSVG, DataTypeOXPS, DataTypeXPS, DataTypePng, DataTypeJpeg, DataTypeGif, DataTypeBmp, DataTypeTiff };

        /// <summary>
        /// The content type comes from the file name's extension, not from the file's bytes.
        /// </summary>
        public void Import(SmartFile file)
        {
            using (Stream s = file.OpenStreamForRead())
            {
                var contentTypes = ContentTypeInfo.GetContentTypesFromFileExtension(System.IO.Path.GetExtension(file.Name));
                Import(s, contentTypes);
            }
        }

        public void Import(Stream stream, string contentType)
        {
            Import(stream, new List<string> { contentType });
        }

        /// <summary>
        /// SVG takes precedence over XPS, and both over raster types. For raster input, Intersect
        /// keeps the order of contentTypes, so the caller's first supported type is used. If no
        /// type is supported, nothing is read and the image is left unchanged.
        /// </summary>
        public void Import(Stream stream, List<string> contentTypes)
        {
            if (contentTypes.Contains(DataTypeSVG))
            {
                SetPathsFromSVG(stream);
            }
            else if (contentTypes.Contains(DataTypeXPS) || contentTypes.Contains(DataTypeOXPS))
            {
                SetPathsFromXPS(stream);
            }
            else
            {
                string ict = contentTypes.Intersect(ImportFileContentTypes).FirstOrDefault();
                if (ict != null)
                {
                    SetData(stream, ict);
                }
            }
        }

        /// <summary>
        /// A vector image always exports as SVG; a raster image exports as its DataType, or as PNG
        /// when DataType is null.
        /// </summary>
        public ContentTypeInfo GetExportContentTypeInfo(MobileHost mh)
        {
            string act;
            if (Paths != null)
            {
                act = DataTypeSVG;
            }
            else
            {
                act = DataType ?? DataTypePng;
            }
            return ContentTypeInfo.Create(act, mh);
        }

        public string GetDefaultFileExtension()
        {
            string ext;
            if (Paths != null)
            {
                ext = ".svg";
            }
            else
            {
                // Takes the first extension known for DataType; ".bin" is used when none is known
                // or DataType is null.
                ext = ContentTypeInfo.GetFileExtensionsFromContentTypes(DataType).FirstOrDefault() ?? ".bin";
            }
            return ext;
        }


        public void Export(string path)
        {
            // Create truncates an existing file, so a shorter export leaves no trailing old bytes.
            using (var fs = File.Create(path))
            {
                this.Export(fs);
            }
        }

        /// <summary>
        /// Writes the image to the stream: vector paths as a newly built SVG document, raster
        /// images as their stored bytes, and nothing at all when the image has neither.
        /// </summary>
        public void Export(Stream s)
        {
            if (Paths != null)
            {
                XDocument xdocument = XDocument.Parse(
@"<?xml version=""1.0"" encoding=""utf-8""?>
<svg xmlns=""http://www.w3.org/2000/svg""/>");
                if (Width.IsFiniteNumber() && Height.IsFiniteNumber())
                {
                    // Dimensions are rounded to whole numbers, e.g. Width 23.6 and Height 12 give
                    // "0 0 24 12"; with a non-finite dimension no viewBox is written.
                    xdocument.Root.SetAttributeValue("viewBox", string.Format("0 0 {0:0} {1:0}", Width, Height));
                }
                XNamespace xNamespace = xdocument.Root.GetDefaultNamespace();
                int idPath = 0;
                foreach (var path in Paths)
                {
                    var xpath = new XElement(xNamespace + "path");
                    // Paths get ids path1, path2 and so on, in array order.
                    xpath.Add(new XAttribute("id", string.Format("path{0}", ++idPath)));
                    if (path.RenderTransform != null)
                    {
                        xpath.Add(new XAttribute("transform", $"matrix({path.RenderTransform})"));
                    }

                    // A fill attribute is always written; a null fill is written as "transparent"
                    // by GetColorSVG.
                    xpath.Add(new XAttribute("fill", GetColorSVG(path.Fill)));

                    if(path.Data != null)
                    {
                        string sPath = path.Data;
                        // Path data from XPS may begin with a fill rule token, which SVG path data
                        // does not accept, so "F1 M0,0 L10,0 Z" is written as "M0,0 L10,0 Z".
                        if(sPath.StartsWith("F0") || sPath.StartsWith("F1"))
                        {
                            sPath = sPath.Substring(2);
                        }
                        xpath.Add(new XAttribute("d", sPath.Trim()));
                    }
                    if (path.Stroke != null)
                    {
                        xpath.Add(new XAttribute("stroke", GetColorSVG(path.Stroke)));
                    }
                    // A thickness of 0 is taken as no stroke width and no attribute is written.
                    if (path.StrokeThickness != 0)
                    {
                        xpath.Add(new XAttribute("stroke-width", path.StrokeThickness.ToString(CultureInfo.InvariantCulture)));
                    }
                    xdocument.Root.Add(xpath);
                }
                xdocument.Save(s);
            }
            else if(Data != null)
            {
                s.Write(Data, 0, Data.Length);
            }
        }

        /// <summary>
        /// Turns a brush into an SVG colour string using the brush's ToString text; null becomes
        /// "transparent".
        /// </summary>
        string GetColorSVG(MobileBrush b)
        {
            if (b == null)
                return "transparent";
            string color = b.ToString();
            // A nine-character "#AARRGGBB" value loses its alpha digits, e.g. "#80FF0000" becomes
            // "#FF0000"; other strings pass through unchanged.
            if (color.StartsWith("#") && color.Length == 9)
            {
                // SVG does not support Alpha on colors except transparent
                color = "#" + color.Substring(3);
            }
            return color;
        }

        /// <summary>
        /// Builds a name-to-image map from Icon elements, each becoming a one-path vector image. A
        /// repeated Name keeps the last icon. An entry named "X.Background" is then merged into
        /// "X": its paths come first so they are painted beneath, and the background entry is
        /// removed from the map.
        /// </summary>
        static public Dictionary<string, MobileImage> BuildImagesMap(XElement icons)
        {
            Dictionary<string, MobileImage> imgs = new Dictionary<string, MobileImage>();
            foreach (var icon in icons.Elements("Icon"))
            {
                string name = icon.GetAttributeValue("Name");
                var path = new MobileImage.Path { Data = icon.GetAttributeValue("Data") };
                string color = icon.Element("Settings").GetAttributeValue("IconBrush");
                // Only a "#" colour that is not opaque white, compared case-insensitively, becomes
                // a fixed solid brush; "#FFFFFFFF" and non-"#" values get the default theme brush,
                // so they follow the light or dark theme.
                if (color.StartsWith("#") && color.ToUpper() != "#FFFFFFFF")
                {
                    path.Fill = new MobileSolidColorBrush(color);
                }
                else
                {
                    path.Fill = MobileThemeSelectorBrush.CreateDefault();
                }
                imgs[name] = new MobileImage { Name = name, Paths = new Path[] { path } };
            }
            // gestione {0}.Background
            var keys = imgs.Keys.Where((string key) => imgs.ContainsKey(key + ".Background")).ToList();
            foreach (var key in keys)
            {
                var img = imgs[key];
                var imgb = imgs[key + ".Background"];
                img.Paths = imgb.Paths.Union(img.Paths).ToArray();
                imgs.Remove(key + ".Background");
            }
            return imgs;
        }

        /// <summary>
        /// Copies Data into a new array and clones each path with its brushes, so the copy can be
        /// changed without touching this image. Source and FileName are not copied either.
        /// </summary>
        public MobileImage Clone()
        {
            // Variants and rule are not copied.
            var mi = new MobileImage { Name = this.Name, Width = this.Width, Height = this.Height, DataType = this.DataType };
            if (this.Data != null)
            {
                mi.Data = this.Data.ToArray();
            }
            if (this.Paths != null)
            {
                mi.Paths = Paths.Select((Path p) =>
                {
                    return p.Clone();
                })
                .ToArray();
            }
            return mi;
        }

        /// <summary>
        /// Returns a clone in which an image painted only in opaque black is repainted opaque
        /// white. A raster image, or paths with any other fill, including a theme brush or null,
        /// come back unchanged. An empty Paths array passes the check and nothing is changed.
        /// </summary>
        public MobileImage ConvertToDarkMode()
        {
            var clone = this.Clone();
            if (clone.Paths != null)
            {
                bool black = true;
                foreach (var p in clone.Paths)
                {
                    if (p.Fill is MobileSolidColorBrush && p.Fill.ToString() == "#FF000000")
                    {
                        // good
                    }
                    else
                    {
                        black = false;
                        break;
                    }
                }
                if (black)
                {
                    foreach (var p in clone.Paths)
                    {
                        p.Fill = new MobileSolidColorBrush("#FFFFFFFF");
                    }
                }
            }
            return clone;
        }

        // ITemplate
        public string TemplateKey => Uri.EscapeDataString(this.Name);

        public bool IsTemplateKeyEqual(string key)
            => Uri.UnescapeDataString(key) == this.Name;

        /// <summary>
        /// One vector shape: path data plus an optional fill, stroke and transform.
        /// </summary>
        [DataContract]
        public class Path
        {
            /// <summary>
            /// A plain field without DataMember, so it is not serialized; Clone copies it.
            /// </summary>
            public bool IsCorrectionEnabled;

            [DataMember]
            public string Data { get; set; }

            [DataMember]
            public MobileBrush Fill { get; set; }

            [DataMember]
            public MobileBrush Stroke { get; set; }

            [DataMember]
            public double StrokeThickness { get; set; }

            [DataMember]
            public string RenderTransform { get; set; }
            
            /// <summary>
            /// Parses RenderTransform as comma-separated invariant-culture numbers, e.g.
            /// "1,0,0,1,5,5" gives six values; null when there is no transform.
            /// </summary>
            public double[] RenderTransformValues 
                => RenderTransform?.Split(',').Select((s) => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

            /// <summary>
            /// Data and RenderTransform strings are shared, while Fill and Stroke are cloned so the
            /// copies' brushes can be changed independently.
            /// </summary>
            internal Path Clone()
            {
                var p1 = new Path
                {
                    Data = this.Data,
                    StrokeThickness = this.StrokeThickness,
                    RenderTransform = this.RenderTransform,
                    IsCorrectionEnabled = this.IsCorrectionEnabled
                };
                if (this.Fill != null)
                    p1.Fill = this.Fill.Clone();
                if (this.Stroke != null)
                    p1.Stroke = this.Stroke.Clone();
                return p1;
            }
        }
        
        // Images of a given Image
        [DataMember]
        public List<MobileImage> Variants { get; set; }

        [DataMember]
        public string TailoringRule { get; set; }

        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Returns the first variant whose TailoringRule matches the data, in list order; with no
        /// variants or no match the image itself is returned.
        /// </summary>
        public MobileImage GetTailoredImage(string tailoringData)
        {
            if (Variants == null)
            {
                return this;
            }
            foreach (var mi in Variants)
            {
                if (MobileApplication.IsTailoringRuleMatch(tailoringData, mi.TailoringRule))
                {
                    return mi;
                }
            }
            return this;
        }

        /// <summary>
        /// Looks up a variant by exact Name; null when there are no variants or none matches.
        /// </summary>
        public MobileImage GetImage(string name)
        {
            return Variants?.FirstOrDefault((MobileImage img) => img.Name == name);
        }

        /// <summary>
        /// Encodes a SkiaSharp bitmap into a raster image of the bitmap's size. Only BMP, GIF, JPEG
        /// and PNG map to a DataType; any other format leaves DataType null, and
        /// GetExportContentTypeInfo then reports PNG. quality is passed straight to the encoder.
        /// </summary>
        public static MobileImage Create(SKBitmap bitmap, SKEncodedImageFormat imageFormat, int quality = 100)
        {
            string dataType = null;
            switch (imageFormat)
            {
                case SKEncodedImageFormat.Bmp:
                    dataType = DataTypeBmp;
                    break;
                case SKEncodedImageFormat.Gif:
                    dataType = DataTypeGif;
                    break;
                case SKEncodedImageFormat.Jpeg:
                    dataType = DataTypeJpeg;
                    break;
                case SKEncodedImageFormat.Png:
                    dataType = DataTypePng;
                    break;
            }
            using (var ms = new MemoryStream())
            {
                bitmap.Encode(ms, imageFormat, quality);
                var img = new MobileImage
                {
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    Data = ms.ToArray(),
                    DataType = dataType
                };
                return img;
            }
        }

        public class ImageSize
        {
            public int Width { get; set; }

            public int Height { get; set; }
        }

        /// <summary>
        /// For vector images the size is Width and Height with 24 used for any non-finite value,
        /// truncated to whole numbers, e.g. 23.9 gives 23. For raster images the bytes are fully
        /// decoded to read the size. Null when the image has neither.
        /// </summary>
        public ImageSize GetImageSizeFromData()
        {
            if (this.Paths != null)
            {
                return new ImageSize
                {
                    Width = (int)this.Width.ToFiniteNumber(InteractiveIconSize),
                    Height = (int)this.Height.ToFiniteNumber(InteractiveIconSize)
                };
            }
            else 
            if (this.Data != null)
            {
                var bitmap = SKBitmap.Decode(this.Data);
                return new ImageSize
                {
                    Width = bitmap.Width,
                    Height = bitmap.Height
                };
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Renders the image to a new bitmap that the caller owns. Vector paths are painted at the
        /// requested size, or at Width and Height with 24 as fallback. Raster bytes are decoded and
        /// then resized when a size or the opaque format is requested. Any failure, including an
        /// image with no data, goes to the catch block.
        /// </summary>
        public SKBitmap ToBitmap(int? width = null, int? height = null, bool format24BppRgb = false)
        {
            try
            {
                if (this.Paths != null)
                {
                    int w = width ?? (int)this.Width.ToFiniteNumber(InteractiveIconSize);
                    int h = height ?? (int)this.Height.ToFiniteNumber(InteractiveIconSize);
                    var result = new SKBitmap(w, h, false);
                    using (var cv = new SKCanvas(result))
                    {
                        // Clear leaves the bitmap transparent, so areas not covered by the fitted
                        // paths stay empty.
                        cv.Clear();
                        PaintPaths(cv, w, h);
                        cv.Flush();
                        cv.Save();
                    }
                    return result;
                }
                else if (this.Data != null)
                {
                    SKBitmap result = SKBitmap.Decode(this.Data);

                    // do it on iOS if not already done
                    if (MobileHost.Configuration.Platform == MobilePlatform.iOS)
                    {
                        // On iOS a decoded bitmap with an unknown colour type is redrawn into a
                        // new bitmap of the same size, and the decoded one is disposed.
                        if (result.Info.ColorType == SKColorType.Unknown)
                        {
                            SKBitmap result24bpp = new SKBitmap(result.Width, result.Height, false);
                            using (var cv = new SKCanvas(result24bpp))
                            {
                                cv.Clear();
                                cv.DrawBitmap(result, 0, 0);
                                cv.Flush();
                                cv.Save();
                            }
                            result.Dispose();
                            result = result24bpp;
                        }
                    }

                    // format24BppRgb asks for opaque RGBA 8888 output; otherwise a null info
                    // leaves the format to ResizeIfNeeded. A null result is handled below by
                    // keeping the decoded bitmap.
                    var resized = result.ResizeIfNeeded(
                        width,
                        height,
                        format24BppRgb ?
                            result.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Opaque) :
                            (SKImageInfo?)null // autoselect
                        );
                    if (resized != null)
                    {
                        // The intermediate bitmap is disposed once it has been replaced, so only
                        // the returned bitmap stays alive.
                        result.Dispose();
                        result = resized;
                    }
                    return result;
                }
                else
                {
                    throw new Exception("Image without data");
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Bitmap error");
                var error = ApplicationService.Browser.UserExperience.GetSystemImage(SystemImage.Error);
                // The system error image is drawn at the requested size, or 24 by 24. Comparing
                // with this stops endless recursion when the error image itself fails, and in that
                // case, or when no error image exists, the exception is rethrown.
                if (error != null && this != error)
                {
                    return error.ToBitmap(width ?? InteractiveIconSize, 
                        height ?? InteractiveIconSize);
                }
                throw;
            }
        }

        /// <summary>
        /// Draws every path's fill onto the canvas, scaled to fit the bitmap with its aspect ratio
        /// kept and centred. Only fills are drawn; Stroke and RenderTransform are not used here.
        /// The parsed SkiaSharp paths are disposed in the finally block even when drawing throws.
        /// </summary>
        internal void PaintPaths(SKCanvas canvas, int bitmapWidth, int bitmapHeight)
        {
            // Select keeps array order, so skPaths[i] always belongs to Paths[i] in the drawing
            // loop.
            var skPaths = Paths.Select((p) => SKPath.ParseSvgPathData(p.Data)).ToList();
            try
            {
                double windowWidth = this.Width;
                double windowHeight = this.Height;

                // if the viewBox is missing we compute it from the paths
                if (!windowWidth.IsFiniteNumber() || !windowHeight.IsFiniteNumber())
                {
                    // With no finite size, the drawing area runs from the origin to the right and
                    // bottom edges of the union of all path bounds, so space left of or above the
                    // paths is kept. With no paths the size stays NaN and no scaling is applied.
                    SKRect? bounds = null;
                    foreach (var skPath in skPaths)
                    {
                        if (bounds != null)
                        {
                            var union = bounds.Value;
                            union.Union(skPath.TightBounds);
                            bounds = union;
                        }
                        else
                        {
                            bounds = skPath.TightBounds;
                        }
                    }
                    if (bounds != null)
                    {
                        windowWidth = bounds.Value.Right;
                        windowHeight = bounds.Value.Bottom;
                    }
                }

                if (windowWidth.IsFiniteNumber() && windowHeight.IsFiniteNumber()) 
                {
                    // Using the smaller scale lets the whole area fit. For example, a 24 by 12
                    // area on a 48 by 48 bitmap gives scales 2 and 4, so scale is 2 and the
                    // drawing fills 48 by 24.
                    double scaleX = bitmapWidth / windowWidth;
                    double scaleY = bitmapHeight / windowHeight;
                    // aspect ratio is always conserved !!!!
                    // NOT_STRETCHED option
                    double scale = Math.Min(scaleX, scaleY);
                    canvas.Scale((float)scale);
                    double vw = Math.Min(windowWidth * scale, bitmapWidth);
                    double vh = Math.Min(windowHeight * scale, bitmapHeight); 
                    // Margins are divided by scale because Translate comes after Scale and works
                    // in area units. In the example, marginY is (48 - 24) / 2 / 2 = 6 units, which
                    // is 12 pixels, centring the drawing vertically.
                    double marginX = (bitmapWidth - vw) / 2d / scale;
                    double marginY = (bitmapHeight - vh) / 2d / scale;

                    if(marginX > 0d || marginY > 0d)
                    {
                        canvas.Translate((float)marginX, (float)marginY);
                    }
                }

                for (int i = 0; i < Paths.Length; ++i)
                {
                    MobileSolidColorBrush color = null;
                    var pathFill = Paths[i].Fill;
                    // A theme selector brush resolves to its dark or light brush according to the
                    // host's current colour mode. Brushes that are not solid, including a theme
                    // brush resolving to a non-solid brush, and null fills, leave color null, and
                    // that path is not drawn.
                    if (pathFill is MobileSolidColorBrush)
                    {
                        color = (MobileSolidColorBrush)pathFill;
                    }
                    else 
                    if (pathFill is MobileThemeSelectorBrush)
                    {
                        var tb = ((MobileThemeSelectorBrush)pathFill);
                        color = (MobileHost.CurrentColorMode == ThemeColorMode.Dark ? tb.DarkThemeBrush : tb.LightThemeBrush) as MobileSolidColorBrush;
                    }
                    if (color != null)
                    {
                        using (var paint = new SKPaint {  Color = new SKColor(color.Color), IsAntialias = true })
                        {
                            canvas.DrawPath(skPaths[i], paint);
                        }
                    }
                }
            }
            finally
            {
                foreach (var skPath in skPaths)
                {
                    skPath.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns a copy whose paths all use the given fill, sharing that single brush instance.
        /// MemberwiseClone is shallow, so Data, Variants and the other references are shared with
        /// this image; only the Paths array and its paths are new. Raster images are rejected.
        /// </summary>
        public MobileImage WithFill(MobileSolidColorBrush fill)
        {
            if (this.Paths == null)
            {
                throw new InvalidOperationException("Only for paths");
            }
            var clone = (MobileImage)this.MemberwiseClone();
            clone.Paths =
                this.Paths.Select((p) =>
                {
                    p = p.Clone();
                    p.Fill = fill;
                    return p;
                }).ToArray();
            return clone;
        }

        /// <summary>
        /// Builds an image from a data item's value. Values that are not byte arrays give null.
        /// Known raster types keep the bytes as they are, the app's own type is deserialized
        /// through DataCryptor, and OLE values are searched for an embedded picture. Any other
        /// content type returns the host's system File image.
        /// </summary>
        public static async Task<MobileImage> CreateAsync(DataItemProperty dip)
        {
            var obj = await dip.GetValueAsync().ConfigureAwait(false);
            var data = obj as byte[];
            if (data != null)
            {
                var ci = await ContentTypeInfo.CreateAsync(dip).ConfigureAwait(false);
                MobileImage img = null;
                switch (ci.Name)
                {
                    case DataTypeJpeg:
                    case DataTypePng:
                    case DataTypeBmp:
                    case DataTypeTiff:
                    case DataTypeGif:
                        img = new MobileImage() { Data = data, DataType = ci.Name };
                        break;

                    case DataTypeEvdanexAppStudioImage:
                        img = await DataCryptor.DeserializeAsync<MobileImage>(data).ConfigureAwait(false);
                        break;

                    case DataTypeOLE:
                        /* MS Access and Word */
                        if (data.Length > 79)
                        {
                            // if Word MSO Data has a BMP (I thinks so)            /* SIG_BM (78,80) */
                            if (data[78] == 'B' && data[79] == 'M')
                            {
                                // The BMP length is read as a 32-bit integer at offset 74, just
                                // before the picture, and that many bytes are taken from offset
                                // 78.
                                var pDIB = BitConverter.ToUInt32(data, 74);
                                img = new MobileImage
                                {
                                    Data = data.Skip(78).Take((int)pDIB).ToArray(),
                                    DataType = DataTypeBmp
                                };
                            }
                            else
                            {
                                // The scan runs from offset 78 up to the smaller of 14400 and the
                                // data length, less 2, comparing each pair of adjacent bytes.
                                for (int pdf = 78, last_minus_1 = Math.Min(2 * 7200, data.Length) - 2; pdf < last_minus_1; ++pdf)
                                {
                                    if (data[pdf] == 0xFF && data[pdf + 1] == 0xD8) /* SIG_SOI */
                                    {
                                        // Everything from the JPEG start marker to the end of the
                                        // data is kept as the JPEG image.
                                        img = new MobileImage
                                        {
                                            Data = data.Skip(pdf).ToArray(),
                                            DataType = DataTypeJpeg
                                        };
                                        break;
                                    }
                                    else
                                        if ((data[pdf] == '%' && data[pdf + 1] == 'P') ||
                                        (data[pdf] == 0xd0 && data[pdf + 1] == 0xcf))
                                    {
                                        // Either of these two byte pairs ends the scan without an
                                        // image, so CreateAsync then returns null.
                                        break;
                                    }
                                };
                            }
                        }
                        break;
                    default:
                        img = dip.DataItem.MobileHost.GetSystemImage(SystemImage.File);
                        break;
                }
                return img;
            }
            return null;
        }
    }
}
