/*
 * Streams an XML document from the first zip entry whose name ends in ".xml", ignoring case.
 * ReadNodes yields the main reader when it reaches the named root element, then one subtree reader
 * for each element after it, and stops at the root's end tag. Every stream and reader opened along
 * the way is added to a CompositeDisposable, so disposing the ZippedXmlReader releases them as
 * well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Disposables;
using System.Xml;

namespace Evdanex.AppStudio.Extensions.Text
{
    public class ZippedXmlReader : IDisposable
    {
        readonly CompositeDisposable _cd = new CompositeDisposable();

        /// <summary>
        /// Vrne niz XmlReaderjev. Prvi ima v sebi celoten XML dokument razen 'root' elementov, medtem ko so ti elementi
        /// ločeni vsak s svojim XmlReaderjem.
        /// </summary>
        public IEnumerable<XmlReader> ReadNodes(string path, string root)
        {
            using (var zipStream = File.OpenRead(path))
            {
                _cd.Add(zipStream);
                using (var zip = new ZipArchive(zipStream))
                {
                    _cd.Add(zip);
                    // First throws InvalidOperationException when the archive has no entry ending
                    // in .xml.
                    var first = zip.Entries.First(e => e.FullName.ToLowerInvariant().EndsWith(".xml"));
                    using (var dataStream = first.Open())
                    {
                        _cd.Add(dataStream);
                        var settings = new XmlReaderSettings { CheckCharacters = false };
                        using (var xr = XmlReader.Create(dataStream, settings))
                        {
                            _cd.Add(xr);
                            var wasRoot = false;
                            while (xr.Read())
                            {
                                // Matches by local name at any depth. The first element with that
                                // name starts the split, and its end tag ends the loop.
                                if (xr.LocalName == root)
                                {
                                    if (xr.NodeType == XmlNodeType.EndElement)
                                        break;
                                    if (xr.NodeType == XmlNodeType.Element)
                                    {
                                        wasRoot = true;
                                        // The main reader is handed out positioned on the root
                                        // element, and the loop resumes from wherever the caller
                                        // leaves it.
                                        yield return xr;
                                        continue;
                                    }
                                }
                                // Once the root has been seen, each element the main reader
                                // reaches gets its own subtree reader. Disposing that subtree
                                // reader moves the main reader to the element's end, so nested
                                // elements are not yielded separately.
                                if (wasRoot && xr.NodeType == XmlNodeType.Element)
                                {
                                    using (var xWpis = xr.ReadSubtree())
                                    {
                                        // A subtree reader starts before any node, so this Read
                                        // places it on the element itself before it is yielded.
                                        xWpis.Read(); // Read in order to reach root element
                                        _cd.Add(xWpis);
                                        yield return xWpis;
                                        // Removed once the caller resumes, because the using block
                                        // disposes it straight afterwards.
                                        _cd.Remove(xWpis);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            _cd.Dispose();
        }
    }
}
