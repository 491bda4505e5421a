/*
 * Produces XML documents as strings whose declaration names a chosen encoding, and loads, caches
 * and applies XSLT stylesheets. The constructor writes the document start into a
 * StringWriterWithEncoding; callers then write through XmlWriter and call GetXml, which closes the
 * writer before reading the text. GetTransform compiles each stylesheet from Resources/xslt under
 * the current directory once per name, and Transform applies a stylesheet to an XML string.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Evdanex.AppStudio.Extensions.Text
{
    /// <summary>
    /// Writes XML to string maintaining a specified encoding.
    /// </summary>
    public class XmlDocumentWriter
    {
        readonly StringWriter _sw;

        public XmlWriter XmlWriter { get; }

        public XmlDocumentWriter(Encoding encoding)
        {
            // A plain StringWriter reports UTF-16, and the XmlWriter takes the declared encoding
            // from its target writer, so this wrapper makes the declaration match the requested
            // encoding.
            _sw = new StringWriterWithEncoding(encoding);
            XmlWriter = XmlWriter.Create(_sw, new XmlWriterSettings {
                OmitXmlDeclaration = false,
                CheckCharacters = false,
                Encoding = encoding,
                ConformanceLevel = ConformanceLevel.Document
            });

            XmlWriter.WriteStartDocument();
        }

        public string GetXml()
        {
            // Closing ends any open elements and flushes buffered output. The check lets GetXml be
            // called more than once, but no writing is possible after the first call.
            if(XmlWriter.WriteState != WriteState.Closed)
                XmlWriter.Close();
            return _sw.ToString();         
        }

        static readonly Dictionary<string, XslCompiledTransform> XslTransformCache = new Dictionary<string, XslCompiledTransform>();

        public static XslCompiledTransform GetTransform(string name)
        {
            // The lock guards the shared Dictionary. Because it is held across Load, concurrent
            // first calls for one name compile the stylesheet only once.
            lock (XslTransformCache)
            {
                if (XslTransformCache.TryGetValue(name, out var xslt)) return xslt;
                xslt = new XslCompiledTransform();
                // Allows embedded script and the document() function in the loaded stylesheets.
                var settings = new XsltSettings { EnableScript = true, EnableDocumentFunction = true };
                var fullName = Path.Combine(Directory.GetCurrentDirectory(), "Resources", "xslt", name);
                var resolver = new XmlUrlResolver();
                xslt.Load(fullName, settings, resolver);
                XslTransformCache[name] = xslt;
                return xslt;
            }
        }

        public static string Transform(XslCompiledTransform xslt, string xml, XsltArgumentList args = null)
        {
            // To do the transformation, we use an XmlWriter as a destination for the output.
            var output = new StringBuilder();
            // Uses the stylesheet's own OutputSettings, so its xsl:output options shape the result
            // text.
            using (var writer = XmlWriter.Create(output, xslt.OutputSettings))
            using (var reader = XmlReader.Create(new StringReader(xml)))
            {
                xslt.Transform(reader, args, writer, new XmlUrlResolver());
                return output.ToString();
            }
        }

        /// <summary>
        /// String writer wrapper with specific encoding information.
        /// </summary>
        public sealed class StringWriterWithEncoding : StringWriter
        {
            public StringWriterWithEncoding(Encoding encoding)
            {
                Encoding = encoding;
            }

            public override Encoding Encoding { get; }
        }


    }
}
