/*
 * Builds an HL7 CDA clinical document as XML: either a prescription, or a document that cancels an
 * earlier prescription, chosen by the type passed to the constructor. The constructor opens the
 * root element. WriteDocumentAsync loads the document data, looks up the medicinal package and
 * place of issue, and streams the header, participants and body through small Write helpers that
 * share one XmlWriter. Helpers that start with WriteStart, or take leaveOpen, leave their element
 * open, so the caller's end calls must mirror the opening order exactly. GetXml then fills the
 * section narratives by merging the output of an XSLT transform into the generated sections, and
 * caches the result. Static helpers parse, identify and schema-validate finished documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.XPath;
using Evdanex.AppStudio.Extensions.Physics;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Nager.Country;
using Nager.Country.Translation;
using NLog;

namespace Evdanex.AppStudio.Extensions.Text
{
    /// <summary>
    /// One instance produces one document. The constructor starts the root, WriteDocumentAsync
    /// writes its content, and GetXml reads the result. Calling WriteDocumentAsync a second time
    /// would append a second header into the same open root.
    /// </summary>
    public class ClinicalDocumentWriter
    {
        /// <summary>
        /// Used only by RepairText, to report a child of a transformed section that has no
        /// same-named element in the generated section.
        /// </summary>
        static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Decides whether the pharm prefix is declared on the root, and which of the two document
        /// bodies WriteDocumentAsync writes.
        /// </summary>
        readonly ClinicalDocumentType _type;
        /// <summary>
        /// Holds the XmlWriter that every Write helper targets through _xw, and produces the raw
        /// XML text that GetXml post-processes.
        /// </summary>
        readonly XmlDocumentWriter _xdw;

        /// <summary>
        /// Root for every identifier this document issues. The suffix constants and literals such
        /// as .2.3, .2.4 and .17.1 are appended to it. For a prescription it is PrefixOID plus the
        /// issuer's external id. For a cancellation it is recovered from the id root of the
        /// cancelled document.
        /// </summary>
        string _serviceId;
        /// <summary>
        /// Configuration passed to WriteDocumentAsync. Its PlaceOfIssue names the data field that
        /// references the place-of-issue record.
        /// </summary>
        DocumentConfiguration _cfg;
        /// <summary>
        /// Place-of-issue record. WriteAuthor and WriteNamePlacePhoneAddr read its name, REGON,
        /// register type, phone and address fields.
        /// </summary>
        DataItemContract _dicPlace;
        /// <summary>
        /// Parent unit of the place of issue. It is set only when the place is a cell record with a
        /// unit code and the unit lookup finds a record. When set, WriteAuthor nests one more
        /// organization level.
        /// </summary>
        DataItemContract _dicPlaceJednostkaKomórki;

        /// <summary>
        /// Start of the service root: with an issuer external id of "123", _serviceId becomes this
        /// prefix followed by "123".
        /// </summary>
        public const string PrefixOID = "2.16.840.1.113883.3.4424.2.7.";

        /// <summary>
        /// Cached result of GetXml. Once it is set, anything still written to the writer no longer
        /// reaches the returned text.
        /// </summary>
        string _result;

        public const string NsHl7 = "urn:hl7-org:v3";
        /// <summary>
        /// Written as the extension of the document-specific templateId in WriteMainHeader.
        /// </summary>
        const string PikVersion = "1.3.2";
        const string NsExtPl = "http://www.csioz.gov.pl/xsd/extPL/r3";
        const string NsPharm = "urn:ihe:pharm";
        const string NsXsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Suffixes appended to _serviceId: the prescription id root ends in .2.1 and the setId
        /// root in .2.2, which prescriptions and their cancellations share. The cancellation path
        /// strips .2.1 from the cancelled id root to get back _serviceId.
        /// </summary>
        const string IdReceptyRootSuffix = ".2.1";
        const string SetIdReceptyRootSuffix = ".2.2";

        const string IdAnulowaniaReceptyRootSuffix = ".2.9";

        /// <summary>
        /// Backs GetActId. It is never reset, so ACT_n references are unique within one document.
        /// </summary>
        int _actCounter;


        /// <summary>
        /// Normalised availability category: Rpw, Rpz or Rp. It is written as a header qualifier
        /// and as the title of the prescription section.
        /// </summary>
        string _kategoriaDostępnościLeku;
        /// <summary>
        /// Active substances with their total dose. The list is created only for the Rpw category;
        /// for any other category it stays null and WriteSubstancjeCzynne writes nothing.
        /// </summary>
        List<SubstancjaCzynna> _substancjeCzynne;
        /// <summary>
        /// Trimmed item description, or null when it is blank. RepairText copies it into the
        /// narrative content elements whose ID starts with p1_edytuj_stosowanie_wartosc_.
        /// </summary>
        string _dawkowanie;
        /// <summary>
        /// True for any item charge other than exactly "100%". It selects the document template in
        /// the header and the author template in WriteAuthor.
        /// </summary>
        bool _isReceptaRefundowana;

        /// <summary>
        /// One active substance as WriteSubstancjeCzynne writes it: Value and Unit become the
        /// ingredient quantity numerator, and Code and DisplayName the ingredient code.
        /// </summary>
        class SubstancjaCzynna
        {
            public string Value { get; set; }
            public string Unit { get; set; }
            public string Code { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Package data gathered by GetOpakowanieAsync from the product register for one EAN code.
        /// </summary>
        class Opakowanie
        {
            /// <summary>
            /// Substance names, ordered by the register's position field, so index n matches the n
            /// passed to CalcDawkaCałkowitaLeku.
            /// </summary>
            public List<string> SubstancjeCzynne { get; } = new List<string>();

            /// <summary>
            /// EAN code as passed in, except that a 14-digit code loses its leading zero.
            /// </summary>
            public string GS1 { get; set; }

            public int Size { get; set; }

            public string Unit { get; set; }

            public string KategoriaDostępności { get; set; }

            /// <summary>
            /// Product name, strength and form joined by spaces. Used as both the display name and
            /// the name of the consumable material.
            /// </summary>
            public string NazwaLeku { get; set; }

            public int ProduktLeczniczyId { get; set; }

            /// <summary>
            /// Product name and strength followed by size and unit in brackets. Used for the
            /// packaged-medicine name and the display name of the supply product.
            /// </summary>
            public string NazwaLekuRozmiar { get; set; }

            public string Moc { get; set; }
        }

        /// <summary>
        /// Every element in the output is written through this writer, so the order of calls alone
        /// fixes the XML nesting.
        /// </summary>
        XmlWriter _xw { get => _xdw.XmlWriter; }

        /// <summary>
        /// Starts the output with a stylesheet processing instruction and the ClinicalDocument
        /// root. It declares the extPL and xsi prefixes and types the root as
        /// extPL:ClinicalDocument. The root stays open for WriteDocumentAsync to fill.
        /// </summary>
        public ClinicalDocumentWriter(ClinicalDocumentType type)
        {
            _type = type;
            _xdw = new XmlDocumentWriter(Encoding.UTF8);

            _xw.WriteProcessingInstruction("xml-stylesheet", "href=\"CDA_PL_IG_1.3.2.xsl\" type=\"text/xsl\"");
            _xw.WriteStartElement("ClinicalDocument", NsHl7);
            _xw.WriteAttributeString("xmlns", "extPL", null, NsExtPl);
            _xw.WriteAttributeString("xmlns", "xsi", null, NsXsi);
            _xw.WriteAttributeString("xsi", "type", null, "extPL:ClinicalDocument");

            // Both prescription and cancellation documents get the pharm prefix declared once on
            // the root. Any other type gets no declaration.
            switch (type)
            {
                case ClinicalDocumentType.Recepta:
                case ClinicalDocumentType.ReceptaAnulowanie:
                    _xw.WriteAttributeString("xmlns", "pharm", null, NsPharm);
                    break;
            }
        }

        /// <summary>
        /// Builds the final text on the first call and returns the cached copy on later calls, so
        /// call it only after WriteDocumentAsync has completed.
        /// </summary>
        public string GetXml()
        {
            if (_result == null)
            {
                string xml = _xdw.GetXml();
                // The dosage captured by WriteDocumentAsync is handed over here, so it must
                // already be set when this first runs.
                _result = RepairText(xml, _dawkowanie);
            }
            return _result;
        }

        /// <summary>
        /// Fills in the narrative of each generated section. The XSLT renders the HL7 XML into a
        /// document whose sections carry text. Each child of a transformed section then replaces
        /// the content of the same-named child in the matching original section, and is renamed
        /// into the HL7 namespace. Sections are paired by position, so the two documents must list
        /// them in the same order; the static form needs no instance state.
        /// </summary>
        public static string RepairText(string xml, string dawkowanie)
        {
            // The XPath queries on this output use unprefixed names, so they match only elements
            // in no namespace.
            string xml2 = XmlDocumentWriter.Transform(XmlDocumentWriter.GetTransform("CDA_PL_PRE_NB_IG_1.3.2.xsl"), xml);

            var d = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            // ClinicalDocument///section
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("hl7", NsHl7);
            // Sections of the generated document in document order. These receive the merged text.
            var sectionsOut = d.XPathSelectElements("/hl7:ClinicalDocument/hl7:component/hl7:structuredBody/hl7:component/hl7:section", nsManager).ToArray();

            var t = XDocument.Parse(xml2, LoadOptions.PreserveWhitespace);
            // ClinicalDocument/text/paragraph/content
            if (!string.IsNullOrEmpty(dawkowanie))
            {
                // ToArray takes a snapshot before any content changes. Each dosage placeholder
                // gets the dosage text; with a null or empty dosage, the transform's own text
                // stays.
                foreach (var content in t.XPathSelectElements("//text/paragraph/content").ToArray())
                {
                    var id = content.Attribute("ID")?.Value;
                    if (id != null && id.StartsWith("p1_edytuj_stosowanie_wartosc_"))
                    {
                        content.Value = dawkowanie;
                        continue;
                    }
                }
            }
            // Transformed sections, paired with sectionsOut by index.
            var sectionsT = t.XPathSelectElements("/ClinicalDocument/component/structuredBody/component/section").ToArray();
            int count = sectionsOut.Length;
            // Unequal counts would pair sections wrongly, so the method throws instead of merging
            // anything.
            if (count != sectionsT.Length)
                throw new Exception(string.Format("Invalid sections count: {0} (in) != {1} (text)", count, sectionsT.Length));

            var ns = XNamespace.Get(NsHl7);
            for (int n = 0; n < count; n++)
            {
                var so = sectionsT[n];
                var st = sectionsOut[n];
                // Children such as title and text are matched by local name. Only the first
                // same-named child of the original section is filled.
                foreach (var e1 in so.Elements())
                {
                    string name = e1.Name.LocalName;
                    var e2 = st.Element(ns + name);
                    if (e2 == null)
                    {
                        Log.Warn("Element not found '{0}'[{1}]", name, n);
                        continue;
                    }
                    // ReplaceAll drops the element's current attributes and children and inserts
                    // the transformed nodes, which are still in no namespace.
                    e2.ReplaceAll(e1.Nodes());
                    // Moves the element and every copied descendant into the HL7 namespace, so the
                    // merged tree serialises without a stray empty namespace.
                    foreach (var e3 in e2.DescendantsAndSelf())
                    {
                        e3.Name = ns.GetName(e3.Name.LocalName);
                    }
                }
            }
            // Serialises the merged original document, not the transformed one, with the
            // whitespace preserved at parse time.
            var w = new XmlDocumentWriter.StringWriterWithEncoding(Encoding.UTF8);
            d.Save(w);
            return w.ToString();
        }

        /// <summary>
        /// Zwraca OID nagłówka dokumentu
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ClinicalDocumentOid GetId(string xml)
        {
            // Reads the id element directly under the root and returns its root and extension. A
            // missing element, or an empty root or extension, throws.
            var d = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            var nsManager = new XmlNamespaceManager(new NameTable());
            nsManager.AddNamespace("hl7", NsHl7);
            var element = d.XPathSelectElement("/hl7:ClinicalDocument/hl7:id", nsManager);
            string id = element?.Attribute("extension")?.Value;
            string root = element?.Attribute("root")?.Value;
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(root))
                throw new Exception("Missing ClinicalDocument/id");
            return new ClinicalDocumentOid(root, id);
        }

        /// <summary>
        /// Validates a finished document against the schema file at xsdPath, registered under the
        /// extPL namespace. All reported problems are gathered into one exception.
        /// </summary>
        public static void ValidateXsd(string xml, string xsdPath)
        {
            var xdoc = XDocument.Load(new StringReader(xml));

            // The URL resolver lets the schema load the files it imports or includes.
            var schemas = new XmlSchemaSet { XmlResolver = new XmlUrlResolver() };
            schemas.Add(NsExtPl, xsdPath);
            schemas.Compile();

            var sb = new StringBuilder();

            // Every validation event is collected, warnings included, so any message at all makes
            // the method throw below.
            xdoc.Validate(schemas, (o, e) =>
            {
                string path = null;
                var element = o as XElement;
                if (element != null)
                {
                    var stack = new List<string>();
                    // Walks from the failing element up to the root and reverses the list, giving
                    // paths such as ClinicalDocument/recordTarget/patientRole. When the sender is
                    // not an element, for example an attribute, the path stays null.
                    while (element != null && element.NodeType == XmlNodeType.Element)
                    {
                        stack.Add(element.Name.LocalName);
                        element = element.Parent;
                    }
                    stack.Reverse();
                    path = string.Join("/", stack);
                }
                sb.AppendLine(string.Format("{0}, Path='{1}', {2}", e.Severity, path, e.Message));
            });

            if (sb.Length > 0)
                throw new Exception(string.Format("Błąd schematu\n{0}", sb));
        }

        /// <summary>
        /// Adds attributes to whatever element is currently open: extension first and only when
        /// given, then root.
        /// </summary>
        void WriteRootAttribute(string root, string extension = null)
        {
            if (extension != null)
                _xw.WriteAttributeString("extension", extension);
            _xw.WriteAttributeString("root", root);
        }

        void WriteTypeId(string root, string extension = null)
        {
            _xw.WriteStartElement("typeId", NsHl7);
            WriteRootAttribute(root, extension);
            _xw.WriteEndElement();
        }

        /// <summary>
        /// The ns argument lets the same helper write a templateId in the extPL namespace, as the
        /// contract part of WriteAuthor does.
        /// </summary>
        void WriteTemplateId(string root, string extension = null, string ns = null)
        {
            _xw.WriteStartElement("templateId", ns ?? NsHl7);
            WriteRootAttribute(root, extension);
            _xw.WriteEndElement();
        }

        void WriteSetId(string root, string extension = null)
        {
            _xw.WriteStartElement("setId", NsHl7);
            WriteRootAttribute(root, extension);
            _xw.WriteEndElement();
        }

        /// <summary>
        /// displayable is written only when given, as true or false. ns places the element outside
        /// the HL7 namespace when needed.
        /// </summary>
        void WriteId(string root, string extension, bool? displayable = null, string ns = null)
        {
            _xw.WriteStartElement("id", ns ?? NsHl7);
            WriteRootAttribute(root, extension);
            if (displayable.HasValue)
                _xw.WriteAttributeString("displayable", displayable.Value ? "true" : "false");
            _xw.WriteEndElement();
        }

        void WriteId(ClinicalDocumentOid oid, bool? displayable = null, string ns = null)
        {
            WriteId(oid.Root, oid.Extension, displayable, ns);
        }

        void WriteRegon9(string regon, bool? displayable = null)
        {
            WriteId("2.16.840.1.113883.3.4424.2.2.1", regon, displayable);
        }

        void WriteRegon14(string regon, bool? displayable = null)
        {
            WriteId("2.16.840.1.113883.3.4424.2.2.2", regon, displayable);
        }

        /// <summary>
        /// Chooses the identifier root by length: a 9-character REGON uses the root ending .2.2.1,
        /// and a 14-character one the root ending .2.2.2. Blank input throws, as does any other
        /// length; a 10-character value stops the whole document.
        /// </summary>
        void WriteRegon(string regon, bool? displayable = null)
        {
            if (string.IsNullOrWhiteSpace(regon))
                throw new Exception("Pusty numer REGON");

            switch (regon.Length)
            {
                case 9:
                    WriteRegon9(regon, displayable);
                    break;
                case 14:
                    WriteRegon14(regon, displayable);
                    break;
                default:
                    throw new Exception("Błędny numer REGON: '" + regon + "'");
            }
        }

        /// <summary>
        /// Writes a value attribute formatted yyyyMMdd, or yyyyMMddHHmmss when includeTime is set.
        /// A null date writes no element at all.
        /// </summary>
        void WriteDate(string name, DateTime? dt, bool includeTime = false)
        {
            if (!dt.HasValue)
                return;

            // The element name varies (effectiveTime, time, birthTime), so the shared value writer
            // is reused.
            WriteElementWithValueUnit(name, dt.Value.ToString(includeTime ? "yyyyMMddHHmmss" : "yyyyMMdd"));
        }

        /// <summary>
        /// Writes an IVL_TS interval. A missing bound becomes a nullFlavor NA element instead of
        /// being left out, and the bounds carry only the date part.
        /// </summary>
        void WriteDate(string name, DateTime? dtLow, DateTime? dtHigh)
        {
            _xw.WriteStartElement(name, NsHl7);
            _xw.WriteAttributeString("type", NsXsi, "IVL_TS");

            if (dtLow == null)
                WriteNull("low");
            else
                WriteElementWithValueUnit("low", dtLow.Value.ToString("yyyyMMdd"));

            if (dtHigh == null)
                WriteNull("high");
            else
                WriteElementWithValueUnit("high", dtHigh.Value.ToString("yyyyMMdd"));

            _xw.WriteEndElement();
        }

        void WriteLanguageCode(string code)
        {
            _xw.WriteStartElement("languageCode", NsHl7);
            _xw.WriteAttributeString("code", code);
            _xw.WriteEndElement();
        }

        void WriteVersionNumber(string value)
        {
            WriteElementWithValueUnit("versionNumber", value);
        }

        /// <summary>
        /// Loads the document and the chosen item, then writes the whole header and body for this
        /// instance's type. A prescription needs a recipient with a birth date, an authorised
        /// person, an issuer with an external id, and a resolvable place of issue; it throws when
        /// any of these is missing. A cancellation instead rebuilds its participants from the XML
        /// of the source document.
        /// </summary>
        public async Task WriteDocumentAsync(DocumentConfiguration cfg, DataItem di, int itemIndex)
        {
            _cfg = cfg;

            var doc = new Runtime.Model.Document();
            await doc.FillAsync(cfg, di).ConfigureAwait(false);
            var item = doc.Items[itemIndex];
            if (doc.Date == null)
                throw new InvalidOperationException("Brak daty dokumentu");

            // A missing effective date takes the document date. WriteWydanieLeku later uses it as
            // the start of the supply validity.
            if (doc.EffectiveDate == null)
                doc.EffectiveDate = doc.Date;

            switch (this._type)
            {
                case ClinicalDocumentType.Recepta:
                    if (doc.Recipient == null)
                        throw new InvalidOperationException("Brak pacjenta");

                    if (doc.PersonAuthorizedToIssue == null)
                        throw new InvalidOperationException("Brak lekarza");

                    if (doc.Recipient.DateOfBirth == null)
                        throw new InvalidOperationException("Brak daty urodzenia pacjenta");

                    if (doc.Issuer == null)
                        throw new InvalidOperationException("Brak wystawcy");
                    if (string.IsNullOrEmpty(doc.Issuer.ExternalId))
                        throw new InvalidOperationException("Brak identyfikatora usługodawcy nadanego przez P1");
                    // From here on every id of this prescription hangs under this root; see
                    // PrefixOID.
                    this._serviceId = PrefixOID + doc.Issuer.ExternalId;

                    if (_cfg.PlaceOfIssue == null)
                        throw new InvalidOperationException("Brak definicji miejsca wystawienia recepty");
                    // Takes the first record referenced by the configured place field. An absent
                    // reference throws.
                    var diPlace = (await doc.DataItem[_cfg.PlaceOfIssue, false].GetReferencedDataItemsAsync().ConfigureAwait(false)).FirstOrDefault();
                    if (diPlace == null)
                        throw new NullReferenceException("Brak miejsca wystawienia recepty");
                    _dicPlace = await diPlace.ToDataItemContractAsync(true).ConfigureAwait(false);
                    // For a cell record, the parent unit is looked up by book number and unit
                    // code. Without a unit code no lookup happens, and _dicPlaceJednostkaKomórki
                    // stays null.
                    if (_dicPlace.ObjectName == "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Komorka")
                    {
                        var kodJednostki = _dicPlace["KodJednostki"];
                        var numerKsiegi = _dicPlace["NumerKsiegi"];
                        if (!string.IsNullOrEmpty(kodJednostki))
                        {
                            var diJednostka = await di.MobileHost.Data.GetDataItemAsync(new MobileQuery()
                            {
                                ObjectName = "Api.RejestrPodmiotówWykonującychDziałalnośćLeczniczą.Jednostka",
                                Criteria = new Filter()
                                {
                                    Conditions = new List<FilterCondition>()
                                    {
                                        new FilterCondition("NumerKsiegi", numerKsiegi),
                                        new FilterCondition("KodIdentyfikujacyJednostke", kodJednostki)
                                    }
                                }
                            }).ConfigureAwait(false);
                            if (diJednostka != null)
                                _dicPlaceJednostkaKomórki = await diJednostka.ToDataItemContractAsync(true).ConfigureAwait(false);
                        }
                    }

                    // The item's object id is used as the package EAN code.
                    var opakowanie = await this.GetOpakowanieAsync(di.MobileHost, item.Object.Id).ConfigureAwait(false);
                    _kategoriaDostępnościLeku = opakowanie.KategoriaDostępności;
                    // Matches case-insensitively: "RPW" or "rpw" gives Rpw and creates the
                    // substance list, "rpz" gives Rpz, and anything else, including null, falls
                    // back to Rp.
                    switch (_kategoriaDostępnościLeku?.ToLower())
                    {
                        case "rpw":
                            _kategoriaDostępnościLeku = "Rpw";
                            _substancjeCzynne = new List<SubstancjaCzynna>();
                            break;
                        case "rpz":
                            _kategoriaDostępnościLeku = "Rpz";
                            break;
                        default:
                            _kategoriaDostępnościLeku = "Rp";
                            break;
                    }
                    // Invariant culture keeps a decimal point whatever the machine locale, so 1.5
                    // is written as "1.5". A null amount becomes "0".
                    var amount = item.Amount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);

                    // Only for Rpw: each substance's total is the package total for substance
                    // index n from CalcDawkaCałkowitaLeku, multiplied by the amount as a
                    // PhysicalNumber. The list order follows the package's substance order.
                    if (_substancjeCzynne != null)
                    {
                        for (int n = 0; n < opakowanie.SubstancjeCzynne.Count; n++)
                        {
                            var substancja = opakowanie.SubstancjeCzynne[n];
                            var total = PhysicalNumber.CalcDawkaCałkowitaLeku(opakowanie.Moc, opakowanie.Unit, opakowanie.Size, n) * new PhysicalNumber(amount);

                            var sc = new SubstancjaCzynna()
                            {
                                Code = "00000",
                                DisplayName = substancja,
                                Value = total.Value.ToString(CultureInfo.InvariantCulture),
                                Unit = total.Unit
                            };
                            _substancjeCzynne.Add(sc);
                        }
                    }

                    // Blank descriptions become null, so RepairText leaves the narrative it
                    // received from the transform untouched.
                    _dawkowanie = item.Description?.Trim();
                    if (string.IsNullOrEmpty(_dawkowanie))
                        _dawkowanie = null;

                    // Only a charge of exactly "100%" counts as non-refunded. Any other charge,
                    // which WriteOdpłatność later requires to be 50%, 30%, R or B, selects the
                    // refunded header template.
                    _isReceptaRefundowana = (item.Charge != "100%");
                    if (_isReceptaRefundowana)
                        WriteMainHeader("2.16.840.1.113883.3.4424.13.10.1.26");
                    else
                        WriteMainHeader("2.16.840.1.113883.3.4424.13.10.1.3");
                    // The document id comes right after the header templates. Its root is the
                    // service root plus .2.1, and its extension is the item id, while setId below
                    // uses the document id.
                    WriteId(this._serviceId + IdReceptyRootSuffix, item.Id, true);

                    // The LOINC code stays open so the national classification can sit inside it
                    // as translation. That translation also stays open to hold the four
                    // qualifiers, and the two end calls below close translation and then code.
                    WriteCodeLoinc("57833-6", "Prescription for medication Document", leaveOpen: true);
                    WriteCode("04.01", "2.16.840.1.113883.3.4424.11.1.32", "Recepta", "KLAS_DOK_P1", null, "translation", true);

                    WriteQualifier("KDLEK", "Kategoria dostępności leku", _kategoriaDostępnościLeku, "2.16.840.1.113883.3.4424.11.1.25", null);
                    WriteQualifier("RLEK", "Rodzaj leku", "G", "2.16.840.1.113883.3.4424.13.5.1", "Lek gotowy");
                    WriteQualifier("TWREC", "Tryb wystawienia recepty", "Z", "2.16.840.1.113883.3.4424.13.5.1", "Zwykła");
                    WriteQualifier("TRREC", "Tryb realizacji recepty", "Z", "2.16.840.1.113883.3.4424.13.5.1", "Zwykły");

                    _xw.WriteEndElement(); // translation
                    _xw.WriteEndElement(); // code

                    _xw.WriteElementString("title", NsHl7, "Recepta");
                    WriteDate("effectiveTime", doc.Date);
                    WriteCode("N", "2.16.840.1.113883.5.25", null, null, null, "confidentialityCode");
                    WriteLanguageCode("pl-PL");
                    WriteSetId(this._serviceId + SetIdReceptyRootSuffix, doc.Id);
                    WriteVersionNumber("1");

                    // A SubjectPerson, when present, is written as the patient's guardian, and the
                    // patient's own national id is then skipped.
                    WritePatient(doc.Recipient, doc.SubjectPerson);

                    // The professional id is computed once and used by both the author and the
                    // legalAuthenticator.
                    var pwzOid = GetFunctionRootNumerPrawaWykonywaniaZawodu(doc.PersonAuthorizedToIssue);
                    WriteAuthor(doc, pwzOid);
                    WriteCustodian();
                    WriteAuthenticator(doc, pwzOid);

                    // Body wrapper: the component template, then structuredBody. It holds the
                    // prescription section and, when the document has a payer, the insurance
                    // section.
                    WriteStartType("component");
                    WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.25");

                    WriteStartClass("structuredBody");
                    WriteItemComponent(item, opakowanie, doc, amount);
                    WritePayerComponent(item, doc);
                    _xw.WriteEndElement(); // structuredBody

                    _xw.WriteEndElement(); // component
                    break;

                // Cancellation: the participants of the cancelled prescription are copied and the
                // new document points back to it through relatedDocument. The source must contain
                // id, setId, effectiveTime, versionNumber, title, recordTarget, author, custodian
                // and legalAuthenticator; any one missing throws.
                case ClinicalDocumentType.ReceptaAnulowanie:
                    {
                        // Załaduj XML dokumentu anulowanego
                        var (xmlRecepta, ns) = LoadXmlDocument(doc.SourceDocument);

                        // <id>
                        var id = GetRequiredXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:id");
                        var eid = id.GetAttribute("extension");
                        var root = id.GetAttribute("root");
                        // Recovers the service root by stripping .2.1: PrefixOID + "123.2.1" gives
                        // PrefixOID + "123". Any id root that does not end in .2.1 throws.
                        if (root.EndsWith(IdReceptyRootSuffix))
                        {
                            _serviceId = root.Substring(0, root.Length - IdReceptyRootSuffix.Length);
                        }
                        else
                            throw new InvalidOperationException("Invalid id: " + id.OuterXml);
                        // <setId>
                        var setid = GetRequiredXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:setId");
                        var extSetId = setid.GetAttribute("extension");
                        // <effectiveTime>
                        var efftime = GetRequiredXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:effectiveTime");
                        var effvalue = efftime.GetAttribute("value");
                        // Takes the first eight characters (yyyyMMdd) and inserts dashes at
                        // position 6 and then at 4, giving yyyy-MM-dd for DateTime.Parse.
                        // Inserting at 6 first keeps position 4 pointing at the right character.
                        var date = DateTime.Parse(effvalue.Substring(0, 8).Insert(6, "-").Insert(4, "-"));
                        // <versionNumber>
                        var versionNumber = GetRequiredXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:versionNumber");
                        // The new document is the next version of the same set: source version n
                        // gives n + 1 here, and parentDocument below repeats n.
                        int intVersion = int.Parse(versionNumber.GetAttribute("value"));

                        // Cancellation header template. The refund flag plays no part in this
                        // path.
                        WriteMainHeader("2.16.840.1.113883.3.4424.13.10.1.14");

                        // As in the prescription, the id follows the header templates.
                        WriteId(_serviceId + IdAnulowaniaReceptyRootSuffix, doc.Id, true);

                        WriteCodeLoinc("51851-4", "Administrative note", leaveOpen: true);
                        // Here the translation is written closed, because a cancellation carries
                        // no qualifiers. Only code needs the explicit end below.
                        WriteCode("08.80", "2.16.840.1.113883.3.4424.11.1.32", "Dokument anulujący", "KLAS_DOK_P1", null, "translation");

                        _xw.WriteEndElement(); // code

                        _xw.WriteElementString("title", NsHl7, "Dokument anulujący");
                        WriteDate("effectiveTime", doc.Date);
                        WriteCode("N", "2.16.840.1.113883.5.25", null, null, null, "confidentialityCode");
                        WriteLanguageCode("pl-PL");
                        // Reuses the setId extension of the cancelled document, so both documents
                        // belong to one set.
                        WriteSetId(_serviceId + SetIdReceptyRootSuffix, extSetId);

                        WriteVersionNumber((intVersion + 1).ToString());

                        // Wyciągnij element <recordTarget> (pacjent)
                        WriteXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:recordTarget");

                        // Wyciągnij element <author> (lekarz)
                        WriteXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:author");

                        // Wyciągnij element <custodian> (podmiot dokumentujący świadczenie/świadczeniobiorca)
                        WriteXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:custodian");

                        // Przerób <signatureCode code="0"/> na <signatureCode code="X"/>
                        SetSignatureCode(xmlRecepta, ns, "X");

                        // Wyciągnij element <legalAuthenticator> (lekarz składający podpis)
                        WriteXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:legalAuthenticator");

                        // relatedDocument with typeCode RPLC, naming the parent by its
                        // non-displayable id, its setId and its version.
                        WriteStartType("relatedDocument", "RPLC");
                        WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.46");
                        _xw.WriteStartElement("parentDocument", NsHl7);
                        WriteId(_serviceId + IdReceptyRootSuffix, eid, false);
                        WriteSetId(_serviceId + SetIdReceptyRootSuffix, extSetId);
                        WriteVersionNumber(intVersion.ToString());

                        _xw.WriteEndElement(); // parentDocument
                        _xw.WriteEndElement(); // relatedDocument

                        // Pobierz <title>
                        var title = GetRequiredXmlElement(xmlRecepta, ns, "/hl:ClinicalDocument/hl:title").InnerText;

                        // The body is a single section with narrative text built here: a request
                        // line, then title, issue date and identifier of the cancelled document.
                        // RepairText later replaces this section's same-named children with the
                        // transform output.
                        _xw.WriteStartElement("component", NsHl7);
                        WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.47");
                        _xw.WriteStartElement("structuredBody", NsHl7);
                        _xw.WriteStartElement("component", NsHl7);
                        _xw.WriteStartElement("section", NsHl7);

                        WriteTemplateId("2.16.840.1.113883.3.4424.13.10.3.27");

                        _xw.WriteElementString("title", NsHl7, "Dane dokumentu anulowanego");
                        _xw.WriteStartElement("text", NsHl7);
                        _xw.WriteElementString("paragraph", NsHl7, "Proszę o anulowanie dokumentu:");

                        _xw.WriteStartElement("paragraph", NsHl7);
                        _xw.WriteElementString("caption", NsHl7, "Tytuł:");
                        _xw.WriteString(" " + title);
                        _xw.WriteEndElement(); // paragraph

                        _xw.WriteStartElement("paragraph", NsHl7);
                        _xw.WriteElementString("caption", NsHl7, "Data wystawienia:");
                        // The issue date is printed as day.month.year, taken from the cancelled
                        // document's effective time.
                        _xw.WriteString(string.Format(" {0:dd.MM.yyyy}", date));
                        _xw.WriteEndElement(); // paragraph

                        _xw.WriteStartElement("paragraph", NsHl7);
                        _xw.WriteElementString("caption", NsHl7, "Identyfikator:");
                        _xw.WriteString(" " + eid);
                        _xw.WriteEndElement(); // paragraph

                        // Closes text, then section, component, structuredBody and the outer
                        // component, in reverse of the opening order.
                        _xw.WriteEndElement();

                        _xw.WriteEndElement();
                        _xw.WriteEndElement();
                        _xw.WriteEndElement();
                        _xw.WriteEndElement();
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the typeId and three templateIds. The first two are the same for both document
        /// types; the last is the document-specific one and carries PikVersion.
        /// </summary>
        void WriteMainHeader(string templateId)
        {
            WriteTypeId("2.16.840.1.113883.1.3", "POCD_HD000040");

            WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.1.1");
            WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.1.1");
            WriteTemplateId(templateId, PikVersion);
        }

        /// <summary>
        /// LOINC-coded code element, closed unless leaveOpen is set.
        /// </summary>
        void WriteCodeLoinc(string code, string displayName = null, bool leaveOpen = false)
        {
            WriteCode(code, "2.16.840.1.113883.6.1", displayName, "LOINC", leaveOpen: leaveOpen);
        }

        /// <summary>
        /// Signature block for the same professional as the author, with a timestamp that includes
        /// time of day and signatureCode X.
        /// </summary>
        void WriteAuthenticator(Runtime.Model.Document doc, ClinicalDocumentOid pwzOid)
        {
            WriteStartType("legalAuthenticator");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.6");

            WriteDate("time", doc.Date, true);
            WriteSignatureCode("X");
            WriteAssignedEntity(pwzOid);

            _xw.WriteEndElement(); // legalAuthenticator
        }

        /// <summary>
        /// A null id becomes nullFlavor NA. WritePerformerId passes null when the document has no
        /// payer.
        /// </summary>
        void WriteAssignedEntity(ClinicalDocumentOid oid)
        {
            WriteStartClass("assignedEntity");
            if (oid != null)
                WriteId(oid, true);
            else
                WriteNull("id");
            _xw.WriteEndElement(); // assignedEntity
        }

        /// <summary>
        /// Author: professional function, time, id and name, then the chain of represented
        /// organizations built from the place of issue and the issuer. When the contractor has an
        /// external id, a reimbursement contract follows. An issuer without a business id throws.
        /// </summary>
        void WriteAuthor(Runtime.Model.Document doc, ClinicalDocumentOid pwzOid)
        {
            WriteStartType("author");
            // The template depends on whether the prescription is refunded.
            WriteTemplateId(_isReceptaRefundowana ? "2.16.840.1.113883.3.4424.13.10.2.79" : "2.16.840.1.113883.3.4424.13.10.2.82");
            // An unknown function code is written with the code itself as its display name.
            WriteFunctionCode(doc.PersonAuthorizedToIssue.Function);
            WriteDate("time", doc.Date, true);
            WriteStartClass("assignedAuthor");
            WriteId(pwzOid, true);

            _xw.WriteStartElement("assignedPerson", NsHl7);
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.1");
            WriteName(doc.PersonAuthorizedToIssue);
            _xw.WriteEndElement(); // assignedPerson

            if (doc.Issuer != null)
            {
                if (string.IsNullOrEmpty(doc.Issuer.Id))
                    throw new Exception("Brak identyfikatora biznesowego podmiotu");
                // Builds the issuer OID from its business id, with ':' as the separator between
                // its parts.
                var rootIdSufix = new ClinicalDocumentOid(doc.Issuer.Id, ':');
                // The root of the place OID decides both the template and whether the place counts
                // as an entity; see GetIsPodmiot.
                var dicPlaceOid = ClinicalDocumentOid.GetPlaceOid(rootIdSufix, _dicPlace, true);
                ClinicalDocumentOid placeOidKomórki = null;
                if (_dicPlaceJednostkaKomórki != null)
                {
                    placeOidKomórki = ClinicalDocumentOid.GetPlaceOid(rootIdSufix, _dicPlaceJednostkaKomórki, true);
                }
                // <representedOrganization typeCode="ORG" classCode="ORG">
                _xw.WriteStartElement("representedOrganization", NsHl7);
                // For an entity the nesting is: place, then the optional parent unit, then a level
                // carrying the place's REGON, then the issuer. For a practice it is place, then a
                // practice-type code, then the issuer.
                bool isPodmiot = GetIsPodmiot(dicPlaceOid);

                WriteNamePlacePhoneAddr(doc, dicPlaceOid);

                _xw.WriteStartElement("asOrganizationPartOf", NsHl7);
                if (isPodmiot)
                {
                    if (placeOidKomórki != null)
                    {
                        // grandparent
                        _xw.WriteStartElement("wholeOrganization", NsHl7);
                        WriteNamePlacePhoneAddr(doc, placeOidKomórki);

                        _xw.WriteStartElement("asOrganizationPartOf", NsHl7); // grandparent
                    }
                    // parent
                    _xw.WriteStartElement("wholeOrganization", NsHl7);
                    WriteRegon(_dicPlace["REGON"], true);
                    _xw.WriteStartElement("asOrganizationPartOf", NsHl7);
                }
                else
                {
                    // Only the first character of the register type matters: L is a medical
                    // practice and P a nursing or midwifery practice. Any other letter throws, and
                    // an empty value throws in Substring.
                    var rodzaj_rejestru = _dicPlace["RodzajRejestru"].Substring(0, 1);
                    string _rodzaj_rejestru;
                    switch (rodzaj_rejestru)
                    {
                        case "L": _rodzaj_rejestru = "Praktyka lekarska"; break;
                        case "P": _rodzaj_rejestru = "Praktyka pielęgniarska lub położnicza"; break;
                        default: throw new IndexOutOfRangeException("Zły kod praktyki '" + rodzaj_rejestru + "'");
                    }

                    WriteCode(rodzaj_rejestru, "2.16.840.1.113883.3.4424.11.3.19", _rodzaj_rejestru, "RODZ_PRAKTYKI");
                }
                // Issuer level, carrying the issuer OID and the issuer REGON. For an entity its id
                // is marked displayable.
                _xw.WriteStartElement("wholeOrganization", NsHl7);
                if (isPodmiot)
                    WriteId(rootIdSufix, true);
                else
                    WriteId(rootIdSufix);
                WriteRegon(doc.Issuer.REGON, true);
                _xw.WriteEndElement(); // wholeOrganization (parent)
                if (isPodmiot)
                {
                    // Closes the inner asOrganizationPartOf and the REGON level. When the unit
                    // level was opened, its two elements are closed too, mirroring the opening
                    // order above.
                    _xw.WriteEndElement();
                    _xw.WriteEndElement();
                    if (placeOidKomórki != null)
                    {
                        _xw.WriteEndElement();
                        _xw.WriteEndElement();
                    }
                }
                _xw.WriteEndElement(); // asOrganizationPartOf
                _xw.WriteEndElement(); // representedOrganization
            }

            // The contractor's external id serves as the payer code. Its integer value also ends
            // the contract id root: "01" gives a root ending .8.6.1.1, and a non-numeric value
            // throws in int.Parse.
            var contractType = doc.Contractor?.ExternalId;
            if (!string.IsNullOrWhiteSpace(contractType))
            {
                // <boundedBy typeCode="PART" xsi:type="extPL:ParticipationContractRelated">
                WriteStartType("boundedBy", "PART", NsExtPl);
                WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.44", null, NsExtPl);

                // <reimbursementRelatedContract classCode="CNTRCT" moodCode="EVN" xsi:type="extPL:CNTRCT_IN">
                WriteStartClass("reimbursementRelatedContract", "CNTRCT", "EVN", NsExtPl);
                // Without a contract number, the contract id becomes nullFlavor NA in the extPL
                // namespace.
                if (!string.IsNullOrWhiteSpace(doc.ContractNumber))
                    WriteId(string.Format("2.16.840.1.113883.3.4424.8.6.1.{0}", int.Parse(contractType)), doc.ContractNumber.Trim(), null, NsExtPl);
                else
                    WriteNull("id", NsExtPl);

                // <bounding typeCode="PART">
                WriteStartType("bounding", "PART", NsExtPl);

                // <reimburser classCode="UNDWRT">
                WriteStartClass("reimburser", "UNDWRT", ns: NsExtPl);

                // <id root="2.16.840.1.113883.3.4424.1.6.1" extension="01" displayable="true"/>
                WriteId(ClinicalDocumentOid.CreateFromPayerNFZ(contractType), true, NsExtPl);

                _xw.WriteEndElement(); // reimburser
                _xw.WriteEndElement(); // bounding
                _xw.WriteEndElement(); // reimbursementRelatedContract
                _xw.WriteEndElement(); // boundedBy
            }

            _xw.WriteEndElement(); // assignedAuthor
            _xw.WriteEndElement(); // author
        }

        /// <summary>
        /// Writes the template, id, name, phone and address for one organization level. Entities
        /// get a displayable id and the place name; practices get a plain id and the issuer name.
        /// The name for entities and the address both come from _dicPlace, whichever OID is passed
        /// in.
        /// </summary>
        void WriteNamePlacePhoneAddr(Runtime.Model.Document doc, ClinicalDocumentOid placeOid)
        {
            bool isPodmiot = GetIsPodmiot(placeOid);

            // Each of the two entity roots has its own template; every other root gets the general
            // one.
            switch (placeOid.Root)
            {
                case "2.16.840.1.113883.3.4424.2.3.2":
                    WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.17");
                    break;
                case "2.16.840.1.113883.3.4424.2.3.3":
                    WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.18");
                    break;
                default:
                    WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.15");
                    break;
            }

            string name;
            if (isPodmiot)
            {
                WriteId(placeOid, true);
                name = _dicPlace["Nazwa"];
            }
            else
            {
                WriteId(placeOid);
                name = doc.Issuer.Name;
            }

            _xw.WriteElementString("name", NsHl7, name);
            WritePlacePhoneAddr(_dicPlace);
        }

        /// <summary>
        /// True only for the two place roots that also get their own templates in
        /// WriteNamePlacePhoneAddr. Every other root is treated as a practice.
        /// </summary>
        static bool GetIsPodmiot(ClinicalDocumentOid placeOid)
        {
            bool isPodmiot = false;
            switch (placeOid.Root)
            {
                case "2.16.840.1.113883.3.4424.2.3.2":
                case "2.16.840.1.113883.3.4424.2.3.3":
                    isPodmiot = true;
                    break;
            }
            return isPodmiot;
        }

        /// <summary>
        /// Insurance section, skipped when the document has no payer. Its text stays empty for
        /// RepairText to fill. The act takes the next ACT_ number and holds either one entry per
        /// special entitlement or a single public insurance entry.
        /// </summary>
        void WritePayerComponent(DocumentItem item, Runtime.Model.Document doc)
        {
            if (doc.Payer == null)
                return;

            _xw.WriteStartElement("component", NsHl7);
            WriteStartClass("section");

            WriteTemplateId("2.16.840.1.113883.10.20.1.9");
            WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.1.5.3.7");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.3.69");

            WriteCodeLoinc("48768-6");
            _xw.WriteElementString("title", NsHl7, "Dane o ubezpieczeniu i uprawnieniach");
            _xw.WriteStartElement("text", NsHl7);
            _xw.WriteEndElement();
            // Taken once, before the entries, so every entry refers to the same narrative id.
            var actId = GetActId();
            WriteStartType("entry");
            WriteStartAct("DEF");
            WriteTemplateId("2.16.840.1.113883.10.20.1.20");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.51");
            WriteNull("id");
            WriteCodeLoinc("48768-6", "Payment source");
            WriteTextReferenceCompleted(actId); // => ACT_#
            if (string.IsNullOrWhiteSpace(item.SpecialEntitlement))
            {
                WritePubliczneUbezpieczenieZdrowotne(item, doc, actId);
            }
            else
            {
                // Uprawnienie dodatkowe Rls-20(21)
                var splitted = item.SpecialEntitlement.Split(';').Where(specialEntitlement => !string.IsNullOrWhiteSpace(specialEntitlement)).ToList();
                // Entitlements are separated by ';', blanks are dropped and each is trimmed, so
                // "A; ;B" gives A and B. When none remain, public insurance is written instead.
                if (splitted != null && splitted.Count > 0)
                {
                    foreach (string rsl in splitted)
                    {
                        // The same SpecialEntitlementToken goes to every entitlement entry.
                        WriteUprawnienieDodatkowe(item, doc, actId, rsl.Trim(), item.SpecialEntitlementToken);
                    }
                }
                else
                {
                    WritePubliczneUbezpieczenieZdrowotne(item, doc, actId);
                }
            }
            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entry
            _xw.WriteEndElement(); // section
            _xw.WriteEndElement(); // component
        }

        /// <summary>
        /// One special-entitlement entry: the entitlement code as a qualifier inside the PUBLICPOL
        /// code, the text reference, the payer, a link to the authorised substance administration
        /// and, when a token is given, a reference to its verification confirmation.
        /// </summary>
        void WriteUprawnienieDodatkowe(DocumentItem item, Runtime.Model.Document doc, string textId, string specialEntitlement, string kodEwuś)
        {
            WriteStartEntryRelationshipHasComponent(); // entryRelationship

            WriteStartAct("EVN");
            WriteTemplateId("2.16.840.1.113883.10.20.1.26");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.61");
            WriteNull("id");
            WriteCode("PUBLICPOL", "2.16.840.1.113883.5.4", leaveOpen: true); // <code>
            WriteQualifier("RLUD", "Refundacja leków wynikająca z uprawnień dodatkowych", specialEntitlement, "2.16.840.1.113883.3.4424.11.3.1", specialEntitlement);

            _xw.WriteEndElement(); // </code>
            WriteTextReferenceCompleted(textId);

            WritePerformer(item, doc);

            WriteStartEntryRelationshipRefersTo();
            WriteDaneAutoryzacyjneZwiązaneZRefundacjąLeków(item);
            _xw.WriteEndElement(); // entryRelationship

            // powiązane potwierdzenie NFZ
            if (kodEwuś != null)
            {
                // The reference is written only when a token exists; the token becomes the
                // extension of the externalAct id.
                WriteStartType("reference", "REFR");
                WritePotwierdzenieNfz(kodEwuś);
                _xw.WriteEndElement(); // reference
            }

            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// Opens entryRelationship with typeCode COMP; this and the two helpers below, for REFR and
        /// SUBJ, leave it open for the caller to close.
        /// </summary>
        void WriteStartEntryRelationshipHasComponent()
        {
            WriteStartType("entryRelationship", "COMP");
        }

        void WriteStartEntryRelationshipRefersTo()
        {
            WriteStartType("entryRelationship", "REFR");
        }

        void WriteStartEntryRelationshipHasSubject()
        {
            WriteStartType("entryRelationship", "SUBJ");
        }

        /// <summary>
        /// Payer id: for an EKUZ entitlement document it is derived from the payer's contact
        /// country, otherwise the payer's id is used as an NFZ payer. No payer writes a null id.
        /// </summary>
        void WritePerformer(DocumentItem item, Runtime.Model.Document doc)
        {
            if (doc.Payer != null)
            {
                if (item.EntitlementDocumentType == "EKUZ")
                {
                    WritePerformerId(ClinicalDocumentOid.CreateFromCountryIso3166Alpha2(doc.Payer.Contact.Country));
                }
                else
                {
                    var payerId = doc.Payer.Id;
                    WritePerformerId(ClinicalDocumentOid.CreateFromPayerNFZ(payerId));
                }
            }
            else
            {
                WritePerformerId(null);
            }
        }

        /// <summary>
        /// Verification confirmation as an externalAct, with the token as id extension and code
        /// ELG.
        /// </summary>
        void WritePotwierdzenieNfz(string kodEwuś)
        {
            WriteStartClass("externalAct", "ACT", "EVN");

            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.58"); //VerificationConfirmationNFZPerformed

            WriteId("2.16.840.1.113883.3.4424.8.4", kodEwuś, null, null);

            // <code code="ELG" displayName="Eligible" codeSystem="2.16.840.1.113883.5.4" codeSystemName="ActCode"/>
            WriteCode("ELG", "2.16.840.1.113883.5.4", "Eligible");

            _xw.WriteEndElement(); // externalAct
        }

        /// <summary>
        /// Public insurance entry. It has the same shape as WriteUprawnienieDodatkowe but no
        /// qualifier, and its reference, to an entitlement document, is written when a document
        /// type or a non-blank document text is set.
        /// </summary>
        void WritePubliczneUbezpieczenieZdrowotne(DocumentItem item, Runtime.Model.Document doc, string textId)
        {
            WriteStartEntryRelationshipHasComponent(); // entryRelationship

            WriteStartAct("EVN");
            WriteTemplateId("2.16.840.1.113883.10.20.1.26");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.60");
            WriteNull("id");
            WriteCode("PUBLICPOL", "2.16.840.1.113883.5.4"); //<code code="PUBLICPOL" codeSystem="2.16.840.1.113883.5.4" codeSystemName="ActCode"/>
            WriteTextReferenceCompleted(textId);

            WritePerformer(item, doc);

            WriteStartEntryRelationshipRefersTo();
            WriteDaneAutoryzacyjneZwiązaneZRefundacjąLeków(item);
            _xw.WriteEndElement(); // entryRelationship

            // Potwierdzenie NFZ / EKUŚ
            if (!string.IsNullOrEmpty(item.EntitlementDocumentType) ||
                !string.IsNullOrWhiteSpace(item.EntitlementDocumentText))
            {
                WriteStartType("reference", "REFR");
                WriteDokumentPotwierdzenie(item);
                _xw.WriteEndElement(); // reference
            }

            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// Links to the prescription's substance administration using the same id that
        /// WriteItemComponent wrote.
        /// </summary>
        void WriteDaneAutoryzacyjneZwiązaneZRefundacjąLeków(DocumentItem item)
        {
            WriteDaneAutoryzacyjne("2.16.840.1.113883.3.4424.13.10.4.69", item.Id);
        }

        /// <summary>
        /// Authorisation act wrapping a promised substance administration whose id is _serviceId +
        /// .2.3 with the item id plus "-1". Its material is nullFlavor NA, so only the id ties it
        /// to the prescribed item.
        /// </summary>
        void WriteDaneAutoryzacyjne(string templateId, string itemId)
        {
            WriteStartAct("EVN");
            WriteTemplateId("2.16.840.1.113883.10.20.1.19");
            WriteTemplateId(templateId);
            WriteNull("id");
            WriteNull("code");

            WriteStartEntryRelationshipHasSubject();

            WriteStartClass("substanceAdministration", "SBADM", "PRMS");
            WriteId(_serviceId + ".2.3", itemId + "-1");
            _xw.WriteStartElement("consumable", NsHl7);
            _xw.WriteStartElement("manufacturedProduct", NsHl7);
            WriteNull("manufacturedMaterial");
            _xw.WriteEndElement(); // manufacturedProduct
            _xw.WriteEndElement(); // consumable

            _xw.WriteEndElement(); // substanceAdministration
            _xw.WriteEndElement(); // entryRelationship
            _xw.WriteEndElement(); // act
        }

        /// <summary>
        /// Entitlement document as an externalDocument. The id and code are written only when a
        /// type is set, the id only when a document number is also set, and the text only when it
        /// is non-blank.
        /// </summary>
        void WriteDokumentPotwierdzenie(DocumentItem item)
        {
            //<externalDocument classCode="DOC" moodCode="EVN">
            //      <templateId root="2.16.840.1.113883.3.4424.13.10.4.59"/>
            //      <id root="2.16.840.1.113883.3.4424.8.2" extension="..." displayable="false"/>
            //      <code code="PNFZ" codeSystem="2.16.840.1.113883.3.4424.11.1.40" codeSystemName="KLAS_DOK_NFZ"/>
            //      <text><reference value="#DS_1"/></text>
            //    </externalDocument>
            WriteStartClass("externalDocument", "DOC", "EVN");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.59");

            if (!string.IsNullOrEmpty(item.EntitlementDocumentType))
            {
                string documentTypeOid;
                // Only PNFZ, EKUZ, CERT and KPOL are accepted; each has its own id root, and any
                // other type throws.
                switch (item.EntitlementDocumentType)
                {
                    case "PNFZ":
                        documentTypeOid = "2.16.840.1.113883.3.4424.8.2";
                        break;
                    case "EKUZ":
                        documentTypeOid = "2.16.840.1.113883.3.4424.8.3";
                        break;
                    case "CERT":
                        documentTypeOid = "2.16.840.1.113883.3.4424.8.5";
                        break;
                    case "KPOL":
                        documentTypeOid = "2.16.840.1.113883.3.4424.8.7";
                        break;
                    default:
                        throw new IndexOutOfRangeException("EntitlementDocumentType: '" + item.EntitlementDocumentType + "'");
                }

                if (!string.IsNullOrEmpty(item.EntitlementDocument))
                {
                    WriteId(documentTypeOid, item.EntitlementDocument);
                }
                WriteCode(item.EntitlementDocumentType, "2.16.840.1.113883.3.4424.11.1.40");
            }
            if (!string.IsNullOrWhiteSpace(item.EntitlementDocumentText))
                _xw.WriteElementString("text", NsHl7, item.EntitlementDocumentText);
            _xw.WriteEndElement(); // externalDocument
        }

        /// <summary>
        /// Performer with an assigned entity; a null payerId gives a nullFlavor id.
        /// </summary>
        void WritePerformerId(ClinicalDocumentOid payerId)
        {
            // <performer typeCode="PRF">
            WriteStartType("performer", "PRF");
            WriteAssignedEntity(payerId);
            _xw.WriteEndElement(); // performer
        }

        /// <summary>
        /// Element carrying only nullFlavor NA.
        /// </summary>
        void WriteNull(string name, string ns = null)
        {
            WriteElementWithAttribute(name, "nullFlavor", "NA", ns);
        }

        /// <summary>
        /// Qualifier whose name is a code from the fixed classifier system and whose value is a
        /// code from the system the caller gives.
        /// </summary>
        void WriteQualifier(string code, string displayName, string valueCode, string valueCodeSystem, string valueDisplayName = null)
        {
            _xw.WriteStartElement("qualifier", NsHl7);
            WriteCode(code, "2.16.840.1.113883.3.4424.13.5.1", displayName, "PolskieKlasyfikatoryHL7v3", null, "name");
            WriteCode(valueCode, valueCodeSystem, valueDisplayName, null, null, "value");
            _xw.WriteEndElement(); // qualifier
        }

        /// <summary>
        /// Reads the package, its product and its active substances from the product register by
        /// EAN code, and combines them into the two display strings. A package without a size
        /// throws, and First throws when the package references no product.
        /// </summary>
        async Task<Opakowanie> GetOpakowanieAsync(MobileHost mh, string ean)
        {
            var o = new Opakowanie();

            // Opakowanie
            var diOpakowanie = await mh.Data.GetDataItemAsync(new MobileQuery()
            {
                ObjectName = "Api.RejestrProduktówLeczniczych.opakowanie",
                Criteria = new FilterCondition("kodEAN", FilterConditionOperator.Equal, ean).ToFilter()
            }).ConfigureAwait(false);
            // The product id also filters the substance query below.
            o.ProduktLeczniczyId = await diOpakowanie["produktLeczniczyId", false].GetIntegerAsync().ConfigureAwait(false);
            // A missing size throws, because size feeds both the dose totals and the pack
            // capacity.
            o.Size = await diOpakowanie["wielkosc", false].GetNullableIntegerAsync().ConfigureAwait(false) ?? throw new InvalidOperationException("Opakowanie ean='" + ean + "' nie ma podanej wielkości");
            o.Unit = (await diOpakowanie["jednostkaWielkosci", false].GetStringAsync().ConfigureAwait(false))?.Trim();
            o.KategoriaDostępności = await diOpakowanie["kategoriaDostepnosci", false].GetStringAsync().ConfigureAwait(false);
            o.GS1 = ean;
            // A 14-digit code starting with zero loses that zero: "0" followed by 13 digits gives
            // those 13 digits. Any other length passes through unchanged.
            if (o.GS1.Length == 14 && o.GS1.StartsWith("0"))
            {
                o.GS1 = o.GS1.Substring(1);
            }

            // ProduktLeczniczy
            var diLek = (await diOpakowanie["produktLeczniczyId", false].GetReferencedDataItemsAsync().ConfigureAwait(false)).First();

            // Ordered by position, so the substance index lines up with the index
            // WriteDocumentAsync passes to the dose calculation.
            var diSubstancjaCzynnaAr = await mh.Data.GetAllDataAsync(new MobileQuery()
            {
                ObjectName = "Api.RejestrProduktówLeczniczych.substancjaCzynna",
                Criteria = new FilterCondition("produktLeczniczyId", FilterConditionOperator.Equal, o.ProduktLeczniczyId.ToString()).ToFilter(),
                Orders = new List<ViewOrder>()
                {
                    new ViewOrder()
                    {
                         PropertyName = "pozycja"
                    }
                }
            }).ConfigureAwait(false);
            foreach (var di in diSubstancjaCzynnaAr)
            {
                o.SubstancjeCzynne.Add(await di["nazwa", false].GetStringAsync().ConfigureAwait(false));
            }

            var nazwaProduktu = await diLek["nazwaProduktu", false].GetStringAsync().ConfigureAwait(false);
            var moc = await diLek["moc", false].GetStringAsync().ConfigureAwait(false);
            o.Moc = moc;
            var postac = await diLek["postac", false].GetStringAsync().ConfigureAwait(false);

            // A null part becomes an empty string in the concatenation, which leaves a doubled
            // space.
            o.NazwaLeku = nazwaProduktu + " " + moc + " " + postac;
            o.NazwaLekuRozmiar = string.Format("{0} {1} ({2} {3})", nazwaProduktu, moc, o.Size, o.Unit);

            return o;
        }

        /// <summary>
        /// Prescription section with one substance administration entry. The local functions only
        /// group the nested writes; the end calls that follow them close substanceAdministration,
        /// entry, section and component in that order.
        /// </summary>
        void WriteItemComponent(DocumentItem item, Opakowanie opakowanie, Runtime.Model.Document doc, string amount)
        {
            _xw.WriteStartElement("component", NsHl7);
            WriteStartClass("section");
            {
                in_section();
            }

            void in_section()
            {
                WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.2.1");
                WriteTemplateId("2.16.840.1.113883.3.4424.13.10.3.4");

                // Section id: service root plus .2.4, with the item id.
                WriteId(_serviceId + ".2.4", item.Id);

                WriteCodeLoinc("57828-6", "Prescriptions");
                // The section title is the normalised availability category, for example Rp.
                _xw.WriteElementString("title", NsHl7, _kategoriaDostępnościLeku);
                // Left empty here; RepairText fills it from the transform output.
                _xw.WriteStartElement("text", NsHl7);
                _xw.WriteEndElement();

                WriteStartType("entry");
                WriteStartClass("substanceAdministration", "SBADM", "INT");
                {
                    in_substanceAdministration();
                }

                void in_substanceAdministration()
                {
                    WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.3.2");
                    WriteTemplateId("2.16.840.1.113883.10.20.1.24");
                    WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.4.7");
                    WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.3.6");
                    WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.4.7.1");
                    WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.3");

                    // The same id that WriteDaneAutoryzacyjne refers to from the insurance
                    // section.
                    WriteId(_serviceId + ".2.3", item.Id + "-1");

                    // Points at narrative id SBADM_1 and marks the act completed.
                    WriteTextReferenceCompleted("SBADM_1"); // => SBADM_1

                    // The interval is written when at least one bound exists; the missing bound
                    // becomes nullFlavor NA.
                    if (item.ActualEffectiveDate.HasValue || item.ActualExpirationDate.HasValue)
                        WriteDate("effectiveTime", item.ActualEffectiveDate, item.ActualExpirationDate);

                    // A second effectiveTime, periodic, written only when a dose period is set.
                    if (item.DosePeriod != null)
                        WritePeriod("effectiveTime", item.DosePeriod, item.DosePeriodUnit);

                    WriteElementWithValueUnit("repeatNumber", "0");

                    if (item.DoseQuantity != null)
                    {
                        // Spaces in the dose unit become underscores.
                        WriteElementWithValueUnit("doseQuantity", item.DoseQuantity, item.DoseQuantityUnit, repairUnit: true);
                    }

                    WriteConsumable(opakowanie);
                    WriteWydanieLeku(item, opakowanie, doc, amount);
                    // Only an explicit true adds the no-substitution act; null counts as false.
                    if (item.IsFixed == true)
                    {
                        WriteBrakZgodyNaWydanieZamiennikaLeku();
                    }

                    WriteInformacjaOLekuDlaPacjenta("DS_1");
                }

                _xw.WriteEndElement(); // substanceAdministration
                _xw.WriteEndElement(); // entry
            }

            _xw.WriteEndElement(); // section
            _xw.WriteEndElement(); // component
        }

        /// <summary>
        /// No-substitution act with substitution code N. It takes the next ACT_ number.
        /// </summary>
        void WriteBrakZgodyNaWydanieZamiennikaLeku()
        {
            WriteStartEntryRelationshipHasComponent();
            WriteStartAct("DEF");
            WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.3.9.1");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.56");
            WriteCode("N", "2.16.840.1.113883.5.1070", null, "HL7 Substance Admin Substitution");
            // Runs after WriteOdpłatność has taken its number, so with IsFixed set the payment act
            // is ACT_1 and this act ACT_2.
            WriteTextReferenceCompleted(GetActId()); // => ACT_#
            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// Supply request: validity starting at the effective date, optional urgent priority, the
        /// package quantity and product, then the payment level and the active substances.
        /// </summary>
        void WriteWydanieLeku(DocumentItem item, Opakowanie opakowanie, Runtime.Model.Document doc, string amount)
        {
            WriteStartEntryRelationshipHasComponent();

            WriteStartClass("supply", "SPLY", "RQO");

            WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.3.8");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.55");
            // With an expiration date an interval is written, otherwise a single date without
            // time.
            if (doc.ExpirationDate.HasValue)
                WriteDate("effectiveTime", doc.EffectiveDate, doc.ExpirationDate);
            else
                WriteDate("effectiveTime", doc.EffectiveDate, false);

            if (item.Priority == true)
                WriteCode("UR", "2.16.840.1.113883.5.7", null, null, null, "priorityCode");

            WriteElementWithValueUnit("independentInd", "false");

            // The invariant-culture amount computed in WriteDocumentAsync.
            WriteElementWithValueUnit("quantity", amount);

            _xw.WriteStartElement("product", NsHl7);
            _xw.WriteStartElement("manufacturedProduct", NsHl7);
            _xw.WriteStartElement("manufacturedLabeledDrug", NsHl7);
            // Product code is the package GS1 code, with the name-and-size string as display name.
            WriteGS1(opakowanie.GS1, opakowanie.NazwaLekuRozmiar);
            _xw.WriteEndElement(); // manufacturedLabeledDrug
            _xw.WriteEndElement(); // manufacturedProduct
            _xw.WriteEndElement(); // product

            // Takes an ACT_ number before any no-substitution act or insurance section, so the
            // payment act is always ACT_1.
            WriteOdpłatność(item, doc);
            WriteSubstancjeCzynne();

            _xw.WriteEndElement(); // supply
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// One supply entry per active substance, pointing at SPLY_1, SPLY_2 and so on. Each holds
        /// an ingredient quantity over a denominator of 1, plus the substance code and name, in the
        /// pharm namespace. Nothing is written unless the category is Rpw.
        /// </summary>
        void WriteSubstancjeCzynne()
        {
            if (_substancjeCzynne == null)
                return;

            for (int n = 0; n < _substancjeCzynne.Count; n++)
            {
                var substancja = _substancjeCzynne[n];

                WriteStartType("entryRelationship");
                WriteStartClass("supply", "SPLY", "EVN");

                WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.80");
                WriteCode("CDSC", "2.16.840.1.113883.3.4424.13.5.3.14");
                // isCompleted false: these entries carry no statusCode.
                WriteTextReferenceCompleted($"SPLY_{n + 1}", false);

                _xw.WriteStartElement("product", NsHl7);
                _xw.WriteStartElement("manufacturedProduct", NsHl7);
                _xw.WriteStartElement("manufacturedMaterial", NsHl7);
                // Outer ingredient (ACTI) holds the quantity and an inner ingredient (MMAT, KIND)
                // holding the substance code; the two end calls below close both.
                WriteStartClass("ingredient", "ACTI", ns: NsPharm);

                _xw.WriteStartElement("quantity", NsPharm);
                WriteElementWithValueUnit("numerator", substancja.Value, substancja.Unit, NsPharm, "PQ");
                WriteElementWithValueUnit("denominator", "1", ns: NsPharm, type: "PQ");
                _xw.WriteEndElement(); // quantity

                WriteStartClass("ingredient", "MMAT", ns: NsPharm);
                _xw.WriteAttributeString("determinerCode", "KIND");
                WriteCode(substancja.Code, "2.16.840.1.113883.3.4424.6.3", substancja.DisplayName, ns: NsPharm);
                _xw.WriteEndElement(); // ingredient
                _xw.WriteEndElement(); // ingredient

                _xw.WriteEndElement(); // manufacturedMaterial
                _xw.WriteEndElement(); // manufacturedProduct
                _xw.WriteEndElement(); // product
                _xw.WriteEndElement(); // supply
                _xw.WriteEndElement(); // entryRelationship
            }
        }

        /// <summary>
        /// Patient-instruction act linked as subject. It points at the narrative id passed in, DS_1
        /// for the prescription.
        /// </summary>
        void WriteInformacjaOLekuDlaPacjenta(string textId)
        {
            // PRMS DocumentationOfMedicationAdministrationSpecification
            WriteStartEntryRelationshipHasSubject();

            // The attribute must come right after the entryRelationship start and before any
            // child, because XmlWriter accepts attributes only ahead of content.
            _xw.WriteAttributeString("inversionInd", "true");

            WriteStartAct("INT");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.74");
            WriteTemplateId("2.16.840.1.113883.10.20.1.49");
            WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.4.3");
            WriteCode("PINSTRUCT", "1.3.6.1.4.1.19376.1.5.3.2", null, "IHEActCode");
            WriteTextReferenceCompleted(textId);
            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// Payment level: a definition act with the next ACT_ number, containing a PUBLICPOL act
        /// whose qualifier holds the charge level, followed by the payer.
        /// </summary>
        void WriteOdpłatność(DocumentItem item, Runtime.Model.Document doc)
        {
            var charge = item.Charge;

            //"LSPO"	Poziomy odpłatności za lek gotowy	"LSPO"	ActCode: Poziomy odpłatności za lek gotowy klasa mająca na celu grupowanie wartości poziomu odpłatności za świadczenia opieki zdrowotnej.
            //"PO100"	Pełny koszt (100%)	"2.16.840.1.113883.3.4424.11.1.1"	Lek: oznacza pełnopłatność leku.
            //"PO50"	Połówkowy koszt (50%)	"2.16.840.1.113883.3.4424.11.1.1"	Lek: oznacza lek częściowo odpłatny (50%).
            //"PO30"	Dopłata 30 proc. limitu (30%)	"2.16.840.1.113883.3.4424.11.1.1"	Lek: oznacza lek refundowany we wskazaniach limitowych.
            //"PORYC"	Ryczałt	"2.16.840.1.113883.3.4424.11.1.1"	Lek: oznacza lek refundowany ze stałą dopłatą do zakupu (wskazania pozalimitowe).
            //"POB"	Bezpłatny	"2.16.840.1.113883.3.4424.11.1.1"	Lek: oznacza lek bezpłatny dla pacjenta (0%).

            WriteStartEntryRelationshipHasComponent();

            WriteStartAct("DEF");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.57");

            WriteCodeLoinc("48768-6", "Payment source");
            WriteTextReferenceCompleted(GetActId()); // => ACT_#

            WriteStartEntryRelationshipHasComponent();

            WriteStartAct("EVN");
            WriteCode("PUBLICPOL", "2.16.840.1.113883.5.4", leaveOpen: true); // <code> //<code code="PUBLICPOL" codeSystem="2.16.840.1.113883.5.4" codeSystemName="ActCode"/>

            // Throws for a charge outside the known set, so every prescription needs one of those
            // charges.
            var displayName = GetPoziomOdpłatnościDisplayName(charge);

            WriteQualifier("RLPO", "Poziomy odpłatności leków refundowanych", charge, "2.16.840.1.113883.3.4424.11.1.1", displayName);
            _xw.WriteEndElement(); // </code>

            WriteStatusCodeCompleted();

            WritePerformer(item, doc);

            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
            _xw.WriteEndElement(); // act
            _xw.WriteEndElement(); // entryRelationship
        }

        /// <summary>
        /// Maps the charge codes 100%, 50%, 30%, R and B to display names. Any other value,
        /// including null, throws.
        /// </summary>
        static string GetPoziomOdpłatnościDisplayName(string value)
        {
            switch (value)
            {
                case "100%":
                    return "pełnopłatne";
                case "50%":
                    return "50% limitu";
                case "30%":
                    return "30% limitu";
                case "R":
                    return "ryczałt";
                case "B":
                    return "bezpłatne";
                default:
                    throw new InvalidOperationException($"Błędna wartość odpłatności '{value}'");
            }
        }

        /// <summary>
        /// Pre-increment: the first call returns ACT_1, the next ACT_2.
        /// </summary>
        string GetActId()
        {
            return string.Format("ACT_{0}", ++_actCounter);
        }

        /// <summary>
        /// Opens an element and leaves it open; typeCode is added only when given.
        /// </summary>
        void WriteStartType(string name, string typeCode = null, string ns = null)
        {
            _xw.WriteStartElement(name, ns ?? NsHl7);
            if (typeCode != null)
                _xw.WriteAttributeString("typeCode", typeCode);
        }

        /// <summary>
        /// Text reference to "#" + id, followed by statusCode completed unless isCompleted is
        /// false.
        /// </summary>
        void WriteTextReferenceCompleted(string id, bool isCompleted = true)
        {
            _xw.WriteStartElement("text", NsHl7);
            WriteElementWithValueUnit("reference", "#" + id);
            _xw.WriteEndElement(); // text

            if (isCompleted)
                WriteStatusCodeCompleted();
        }

        void WriteStatusCodeCompleted()
        {
            WriteElementWithAttribute("statusCode", "code", "completed");
        }

        /// <summary>
        /// Opens an element and leaves it open, adding classCode and then moodCode when given.
        /// </summary>
        void WriteStartClass(string name, string classCode = null, string moodCode = null, string ns = null)
        {
            _xw.WriteStartElement(name, ns ?? NsHl7);
            if (classCode != null)
                _xw.WriteAttributeString("classCode", classCode);
            if (moodCode != null)
                _xw.WriteAttributeString("moodCode", moodCode);
        }

        void WriteStartAct(string moodCode)
        {
            WriteStartClass("act", "ACT", moodCode);
        }

        /// <summary>
        /// Periodic interval with operator A. Both value and unit null writes nothing; only one of
        /// them null throws.
        /// </summary>
        void WritePeriod(string name, string value, string unit)
        {
            if (value == null && unit == null)
                return;
            if (value == null)
                throw new ArgumentNullException("value");
            if (unit == null)
                throw new ArgumentNullException("unit");

            _xw.WriteStartElement(name, NsHl7);
            _xw.WriteAttributeString("type", NsXsi, "PIVL_TS");
            _xw.WriteAttributeString("operator", "A");
            WriteElementWithValueUnit("period", value, unit);
            _xw.WriteEndElement(); // name
        }

        /// <summary>
        /// Consumable: product code and name, then the packaged medicine in the pharm namespace
        /// with its GS1 code, a name including the size, and a capacity of size and unit.
        /// </summary>
        void WriteConsumable(Opakowanie opakowanie)
        {
            _xw.WriteStartElement("consumable", NsHl7);
            _xw.WriteStartElement("manufacturedProduct", NsHl7);
            WriteTemplateId("2.16.840.1.113883.10.20.1.53");
            WriteTemplateId("1.3.6.1.4.1.19376.1.5.3.1.4.7.2");
            WriteStartClass("manufacturedMaterial");
            WriteTemplateId("1.3.6.1.4.1.19376.1.9.1.3.1");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.4.54");
            WriteCode(opakowanie.ProduktLeczniczyId.ToString(), "2.16.840.1.113883.3.4424.6.1", opakowanie.NazwaLeku);
            _xw.WriteElementString("name", NsHl7, opakowanie.NazwaLeku);
            WriteStartClass("asContent", "CONT", ns: NsPharm);
            WriteStartClass("containerPackagedMedicine", "CONT", ns: NsPharm);
            _xw.WriteAttributeString("determinerCode", "INSTANCE");
            WriteGS1(opakowanie.GS1, ns: NsPharm);
            _xw.WriteElementString("name", NsPharm, opakowanie.NazwaLekuRozmiar);
            var unit = opakowanie.Unit;
            // Invariant culture for the size; spaces in the unit become underscores.
            WriteElementWithValueUnit("capacityQuantity", opakowanie.Size.ToString(CultureInfo.InvariantCulture), unit, NsPharm, repairUnit: true);
            _xw.WriteEndElement(); // containerPackagedMedicine
            _xw.WriteEndElement(); // asContent
            _xw.WriteEndElement(); // manufacturedMaterial
            _xw.WriteEndElement(); // manufacturedProduct
            _xw.WriteEndElement(); // consumable
        }

        /// <summary>
        /// Code in the GS1 system; with ns set, the element lands in that namespace.
        /// </summary>
        void WriteGS1(string gs1, string displayName = null, string ns = null)
        {
            WriteCode(gs1, "1.3.160", displayName, "GS1", ns);
        }

        /// <summary>
        /// Writes code and codeSystem, plus display name and system name when given. name renames
        /// the element, for example to translation, value or priorityCode. With leaveOpen set, the
        /// caller must write children and close it.
        /// </summary>
        void WriteCode(string code, string codeSystem, string displayName = null, string codeSystemName = null, string ns = null, string name = null, bool leaveOpen = false)
        {
            _xw.WriteStartElement(name ?? "code", ns ?? NsHl7);
            _xw.WriteAttributeString("code", code);
            _xw.WriteAttributeString("codeSystem", codeSystem);
            if (displayName != null)
                _xw.WriteAttributeString("displayName", displayName);
            if (codeSystemName != null)
                _xw.WriteAttributeString("codeSystemName", codeSystemName);

            if (leaveOpen)
                return;

            _xw.WriteEndElement();
        }

        void WriteElementWithAttribute(string name, string aName, string aValue, string ns = null)
        {
            _xw.WriteStartElement(name, ns ?? NsHl7);
            _xw.WriteAttributeString(aName, aValue);
            _xw.WriteEndElement();
        }

        /// <summary>
        /// Value element with an optional xsi:type and unit. A null or empty unit is left out.
        /// </summary>
        void WriteElementWithValueUnit(string name, string value, string unit = null, string ns = null, string type = null, bool repairUnit = false)
        {
            _xw.WriteStartElement(name, ns ?? NsHl7);
            if (type != null)
                _xw.WriteAttributeString("type", NsXsi, type);
            _xw.WriteAttributeString("value", value);
            if (!string.IsNullOrEmpty(unit))
            {
                // A unit "x y" becomes "x_y".
                if (repairUnit)
                    unit = unit.Replace(" ", "_");
                _xw.WriteAttributeString("unit", unit);
            }
            _xw.WriteEndElement();
        }

        /// <summary>
        /// functionCode in the fixed function code system, with a display name from
        /// GetFunctionDisplayName.
        /// </summary>
        void WriteFunctionCode(string code)
        {
            var displayName = GetFunctionDisplayName(code);

            _xw.WriteStartElement("functionCode", NsHl7);
            _xw.WriteAttributeString("code", code);
            _xw.WriteAttributeString("codeSystem", "2.16.840.1.113883.3.4424.11.3.18");
            _xw.WriteAttributeString("displayName", displayName);
            _xw.WriteEndElement();
        }

        static string GetFunctionDisplayName(string code)
        {
            switch (code)
            {
                case "LEK": return "Lekarz";
                case "FEL": return "Felczer";
                case "LEKD": return "Lekarz dentysta";
                case "PIEL": return "Pielęgniarka";
                case "POL": return "Położna";
                case "FARM": return "Farmaceuta";
                case "DLAB": return "Diagnosta laboratoryjny";
                case "TFARM": return "Technik farmaceutyczny";
            }
            // Unknown codes, null included, return the code itself.
            return code;
        }

        /// <summary>
        /// Chooses the professional identifier. Without a licence number it falls back to the
        /// PESEL, whatever the function; with one, it picks the register by function.
        /// </summary>
        static ClinicalDocumentOid GetFunctionRootNumerPrawaWykonywaniaZawodu(DocumentEntity person)
        {
            string function = person.Function;
            string nprw = person.NumerPrawaWykonywaniaZawodu;
            if (string.IsNullOrEmpty(nprw))
            {
                return ClinicalDocumentOid.CreateFromPesel(person.PESEL);
            }
            // FARM and TFARM, LEK, LEKD and FEL, PIEL and POL, and DLAB each map to a register;
            // any other function throws.
            switch (function)
            {
                case "FARM":
                case "TFARM":
                    return ClinicalDocumentOid.CreateFromPwzFarmaceuta(nprw);
                case "LEK":
                case "LEKD":
                case "FEL":
                    return ClinicalDocumentOid.CreateFromPwzLekarz(nprw);
                case "PIEL":
                case "POL":
                    return ClinicalDocumentOid.CreateFromPwzPielęgniarka(nprw);
                case "DLAB":
                    return ClinicalDocumentOid.CreateFromPwzDiagnostaLaboratoryjny(nprw);
                default:
                    throw new InvalidOperationException("Unknown function: '" + function + "'");
            }
        }

        void WriteSignatureCode(string code)
        {
            WriteElementWithAttribute("signatureCode", "code", code);
        }

        /// <summary>
        /// Fixed custodian organization, not displayable, with its assigning authority name.
        /// </summary>
        void WriteCustodian()
        {
            WriteStartType("custodian");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.20");
            WriteStartClass("assignedCustodian");
            WriteStartClass("representedCustodianOrganization");
            _xw.WriteStartElement("id", NsHl7);
            WriteRootAttribute("2.16.840.1.113883.3.4424");
            _xw.WriteAttributeString("assigningAuthorityName", "CSIOZ");
            _xw.WriteAttributeString("displayable", "false");
            _xw.WriteEndElement(); // id
            _xw.WriteEndElement(); // representedCustodianOrganization
            _xw.WriteEndElement(); // assignedCustodian
            _xw.WriteEndElement(); // custodian
        }

        /// <summary>
        /// recordTarget: a patient id under .17.1 with the entity id, then the national id only
        /// when there is no guardian, then address, name, gender, birth date, guardian and
        /// multiple-birth data.
        /// </summary>
        void WritePatient(DocumentEntity entity, DocumentEntity guardian)
        {
            WriteStartType("recordTarget");
            WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.23");
            WriteStartClass("patientRole");

            WriteId(_serviceId + ".17.1", entity.Id, false);

            // With a guardian, entity.Function holds the birth order number; a non-numeric value
            // throws in int.Parse.
            int multipleBirthOrderNumber = 0;
            if (guardian != null)
            {
                if (!string.IsNullOrEmpty(entity.Function))
                {
                    multipleBirthOrderNumber = int.Parse(entity.Function);
                }
            }
            else
            {
                WritePatientId(entity, "pacjent");
            }

            WriteAddr(entity.Contact, "pacjent");

            WriteStartClass("patient");
            // An order above 1 types the patient as extPL:Patient and adds the multiple-birth
            // elements below; order 0 or 1 writes neither.
            if (multipleBirthOrderNumber > 1)
            {
                _xw.WriteAttributeString("type", NsXsi, "extPL:Patient");
            }
            WriteName(entity);
            WriteAdministrativeGenderCode(entity.Sex);
            WriteDate("birthTime", entity.DateOfBirth);

            if (guardian != null)
            {
                WriteStartClass("guardian", "GUARD");
                WritePatientId(guardian, "opiekun");
                _xw.WriteStartElement("guardianPerson", NsHl7);
                WriteTemplateId("2.16.840.1.113883.3.4424.13.10.2.1");
                WriteName(guardian);
                _xw.WriteEndElement(); // guardianPerson
                _xw.WriteEndElement(); // guardian
            }

            if (multipleBirthOrderNumber > 1)
            {
                //<multipleBirthInd value="true"/>
                _xw.WriteElementString("multipleBirthInd", NsExtPl, "true");

                //<multipleBirthOrderNumber value="2"/>
                _xw.WriteElementString("multipleBirthOrderNumber", NsExtPl, multipleBirthOrderNumber.ToString());
            }
            _xw.WriteEndElement(); // patient
            _xw.WriteEndElement(); // patientRole
            _xw.WriteEndElement(); // recordTarget
        }

        /// <summary>
        /// The identifier root is chosen by ExternalIdType (empty means 1) and the country (empty
        /// means PL). A non-numeric type throws in int.Parse, and a type outside 1 to 5 throws.
        /// </summary>
        void WritePatientId(DocumentEntity entity, string context)
        {
            var country = entity.ExternalIdCountry;
            if (string.IsNullOrEmpty(country))
                country = "PL";
            // Its numeric ISO 3166 code goes into every OID built below.
            ICountryInfo ic = new CountryProvider().GetCountry(country);
            ClinicalDocumentOid oid;
            var extType = string.IsNullOrEmpty(entity.ExternalIdType) ? 1 : int.Parse(entity.ExternalIdType);
            switch (extType)
            {
                case 1: // oid wg ISO 3166
                    oid = ClinicalDocumentOid.CreateFromCountryId(ic.NumericCode, entity.ExternalId);
                    break;
                case 2: // oid wg CEZ – Europejska Karta Ubezpieczenia Zdrowotnego
                    oid = ClinicalDocumentOid.CreateFromCezCardId("1.2", ic.NumericCode, entity.ExternalId);
                    break;
                case 3: // oid wg HL7 – Europejska Karta Ubezpieczenia Zdrowotnego
                    oid = ClinicalDocumentOid.CreateFromHl7CardId("4.330", ic.NumericCode, entity.ExternalId);
                    break;
                case 4: // oid wg CEZ – regionalna karta ubezpieczenia zdrowotnego np. Kraków
                    oid = ClinicalDocumentOid.CreateFromCezCardId("1.3", ic.NumericCode, entity.ExternalId);
                    break;
                case 5: // oid wg CEZ – zagraniczna karta ubezpieczenia zdrowotnego
                    oid = ClinicalDocumentOid.CreateFromCezCardId("1.5", ic.NumericCode, entity.ExternalId);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown ExternalIdType = '{0}'", extType));
            }
            // A null OID throws, with the context naming either patient or guardian.
            if (oid == null)
                throw new Exception("Brak identyfikatora [" + context + "]");
            WriteId(oid, true);
        }

        /// <summary>
        /// Null writes nothing; Male gives M and any other value gives F.
        /// </summary>
        void WriteAdministrativeGenderCode(DocumentEntitySex? sex)
        {
            if (sex == null)
                return;
            string value = (sex == DocumentEntitySex.Male) ? "M" : "F";
            _xw.WriteStartElement("administrativeGenderCode", NsHl7);
            _xw.WriteAttributeString("code", value);
            _xw.WriteAttributeString("codeSystem", "2.16.840.1.113883.5.1");
            _xw.WriteEndElement();
        }

        /// <summary>
        /// name element with an optional prefix, then given and family parts.
        /// </summary>
        void WriteName(DocumentEntity entity)
        {
            _xw.WriteStartElement("name", NsHl7);
            if (!string.IsNullOrWhiteSpace(entity.Prefix))
            {
                _xw.WriteElementString("prefix", NsHl7, entity.Prefix);
            }
            WriteNameNode("given", entity.FirstName);
            WriteNameNode("family", entity.LastName);
            _xw.WriteEndElement();
        }

        /// <summary>
        /// Writes one element per space-separated word and skips empty parts, so two words with a
        /// double space give two elements. A null or blank name gives one nullFlavor element.
        /// </summary>
        void WriteNameNode(string nodeName, string name)
        {
            var notEmpty = false;
            if (name != null)
            {
                var splitted = name.Split(' ');
                foreach (var s in splitted)
                {
                    var t = s.Trim();
                    if (t.Length > 0)
                    {
                        _xw.WriteElementString(nodeName, NsHl7, t);
                        notEmpty = true;
                    }
                }
            }
            if (!notEmpty)
                WriteNull(nodeName);
        }

        /// <summary>
        /// Patient address; the country is written as its Polish name. With no country or country
        /// PL, a missing postal code, city or house number throws with the context.
        /// </summary>
        void WriteAddr(DocumentEntityContact contact, string kontekst)
        {
            bool czyPolski = true;

            _xw.WriteStartElement("addr", NsHl7);

            if (contact.Country != null)
            {
                var countryProvider = new CountryProvider();
                var countryInfo = countryProvider.GetCountry(contact.Country);
                var translate = new TranslationProvider().GetCountryTranslatedName(countryInfo.Alpha2Code, LanguageCode.POL);
                _xw.WriteElementString("country", NsHl7, translate);
                if (countryInfo.Alpha2Code != Alpha2Code.PL)
                    czyPolski = false;
            }

            if (contact.PostalCode != null)
            {
                _xw.WriteStartElement("postalCode", NsHl7);
                if (contact.PostCity != null)
                {
                    // The postCity attribute is written only together with the extPL postal code
                    // type.
                    _xw.WriteAttributeString("type", NsXsi, "extPL:adxp.postalCode");
                    _xw.WriteAttributeString("postCity", contact.PostCity);
                }
                _xw.WriteString(contact.PostalCode);
                _xw.WriteEndElement(); // postalCode
            }
            else
            {
                if (czyPolski)
                    throw new Exception($"Dla polskiego adresu wymagane jest podanie kodu pocztowego. ('{kontekst}')");
            }

            if (contact.City != null)
            {
                _xw.WriteElementString("city", NsHl7, contact.City);
            }
            else
            {
                if (czyPolski)
                    throw new Exception($"Dla polskiego adresu wymagane jest podanie miasta. ('{kontekst}')");
            }

            if (contact.Street != null)
            {
                _xw.WriteElementString("streetName", NsHl7, contact.Street);
            }

            if (contact.HouseNo != null)
            {
                _xw.WriteElementString("houseNumber", NsHl7, contact.HouseNo);
            }
            else
            {
                if (czyPolski)
                    throw new Exception($"Dla polskiego adresu wymagane jest podanie numeru domu. ('{kontekst}')");
            }

            if (contact.FlatNo != null)
            {
                _xw.WriteElementString("unitID", NsHl7, contact.FlatNo);
            }

            _xw.WriteEndElement(); // addr
        }

        /// <summary>
        /// Phone and address of the place of issue. Every part is optional, and a blank unit number
        /// is dropped.
        /// </summary>
        void WritePlacePhoneAddr(DataItemContract dicPlace)
        {
            var phone = dicPlace["Telefon", true];
            var postalCode = dicPlace["KodPocztowy", true];
            var postCity = dicPlace["Miejscowosc", true];
            var street = dicPlace["Ulica", true];
            var houseNo = dicPlace["Budynek", true];
            var flatNo = dicPlace["Lokal", true];
            if (string.IsNullOrWhiteSpace(flatNo))
                flatNo = null;

            if (phone != null)
            {
                _xw.WriteStartElement("telecom", NsHl7);
                _xw.WriteAttributeString("use", "PUB");
                // Phone as a tel: URI with the number escaped; a space becomes %20.
                _xw.WriteAttributeString("value", "tel:" + Uri.EscapeDataString(phone));
                _xw.WriteEndElement(); // telecom
            }

            _xw.WriteStartElement("addr", NsHl7);

            if (postalCode != null)
            {
                _xw.WriteStartElement("postalCode", NsHl7);
                _xw.WriteString(postalCode);
                _xw.WriteEndElement(); // postalCode
            }

            if (postCity != null)
                _xw.WriteElementString("city", NsHl7, postCity);

            if (street != null)
            {
                _xw.WriteElementString("streetName", NsHl7, street);
            }

            if (houseNo != null)
            {
                _xw.WriteElementString("houseNumber", NsHl7, houseNo);
            }

            if (flatNo != null)
            {
                _xw.WriteElementString("unitID", NsHl7, flatNo);
            }

            _xw.WriteEndElement(); // addr
        }

        /// <summary>
        /// Returns the element at xpath, or throws naming the path.
        /// </summary>
        static XmlElement GetRequiredXmlElement(XmlDocument xml, XmlNamespaceManager ns, string xpath)
        {
            if (xml.SelectSingleNode(xpath, ns) is XmlElement el)
                return el;
            throw new InvalidOperationException("Node not found: " + xpath);
        }

        /// <summary>
        /// Copies the element with its content straight into the output.
        /// </summary>
        void WriteXmlElement(XmlDocument xml, XmlNamespaceManager ns, string xpath)
        {
            GetRequiredXmlElement(xml, ns, xpath).WriteTo(_xw);
        }

        /// <summary>
        /// Załaduj dokument XML
        /// </summary>
        public static (XmlDocument xml, XmlNamespaceManager ns) LoadXmlDocument(string xml)
        {
            // Whitespace is preserved so copied elements keep their layout.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);

            var ns = new XmlNamespaceManager(document.NameTable);
            // hl is the prefix that the XPath expressions in this class use for HL7.
            ns.AddNamespace("hl", NsHl7);

            return (document, ns);
        }

        /// <summary>
        /// Ustaw atrybut 'code' dla elementu "signatureCode"
        /// </summary>
        public static bool SetSignatureCode(XmlDocument xml, XmlNamespaceManager ns, string signatureCode)
        {
            // Changes the loaded document in place. The cancellation calls this before copying
            // legalAuthenticator, so the copy carries the new code.
            XmlElement el = xml.SelectSingleNode("/hl:ClinicalDocument/hl:legalAuthenticator/hl:signatureCode", ns) as XmlElement;
            // Returns true only when the element exists and its code actually changed.
            if (el != null && el.GetAttribute("code") != signatureCode)
            {
                el.SetAttribute("code", signatureCode);
                return true;
            }
            return false;
        }
    }
}
