/*
 * Builds, validates, signs, pushes and renders XML documents stored on the child items of a source
 * DataItem, and the Action property picks the step. Each step first resolves the Source binding to
 * a DataItem. It then looks up the DocumentServiceConfiguration whose Id equals this activity's
 * Name, which sets the gateway, the child collection and the property names holding each item's
 * XML. Create writes XML into the items, and Sign, Validate and Push read it back from there. Push
 * writes the returned keys onto the items and the source, and Transform later reads those keys to
 * render HTML through the stylesheet named inside the XML. Sign, validate and push failures are
 * mailed to the application's support address and then rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Xsl;
using Evdanex.AppStudio.Extensions;
using Evdanex.AppStudio.Extensions.DependencyInjection;
using Evdanex.AppStudio.Extensions.Text;
using Evdanex.AppStudio.Runtime;
using Evdanex.AppStudio.Runtime.Model;
using Evdanex.AppStudio.Security;
using NLog;

namespace Evdanex.AppStudio.Model.Activities
{
    [ActivityCategory(ActivityCategory.API)]
    public class DocumentEditor : Activity
    {
        public const string ActionCreate = "Create";
        public const string ActionValidate = "Validate";
        public const string ActionSign = "Sign";
        public const string ActionPush = "Push";
        public const string ActionCreateValidate = "Create+Validate";
        public const string ActionValidateSignature = "ValidateSignature";
        public const string ActionTransform = "Transform";
        /// <summary>
        /// Lists all seven action names. OnExecuteAsync dispatches on these same constants, so an
        /// entry here without a matching case there ends in the unknown-action exception.
        /// </summary>
        public static string[] Actions = new[] { ActionCreate, ActionValidate, ActionSign, ActionValidateSignature, ActionTransform, ActionPush, ActionCreateValidate};
        public const string SignatureTypeXAdESBES = "XAdES-BES";
        /// <summary>
        /// XAdES-BES is the only signature type ExecuteSignAsync accepts, and it is the value used
        /// when the SignatureType binding yields null.
        /// </summary>
        public static string[] SignatureTypes = new[] { SignatureTypeXAdESBES};

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Source supplies the document DataItem for every action. Content is read only by
        /// Transform, and SignatureType, CertificateSource, Certificate and CertificatePassword are
        /// read only by Sign.
        /// </summary>
        protected override IEnumerable<ActivityBinding> OnGetDefaultActivityBindings()
        {
            return base.OnGetDefaultActivityBindings().Union(new ActivityBinding[] {
                new ActivityBinding("Action", 0, int.MaxValue, true),
                new ActivityBinding("Source"),
                new ActivityBinding("Content"),
                new ActivityBinding("Name"),
                new ActivityBinding("SignatureType"),
                new ActivityBinding("CertificateSource"),
                new ActivityBinding("Certificate"),
                new ActivityBinding("CertificatePassword")
            });
        }


        /// <summary>
        /// Stored as a simple text property. An unset Action reads as null, which matches no case
        /// in OnExecuteAsync and throws.
        /// </summary>
        public string Action
        {
            get { return GetSimpleProperty("Action")?.SerializedValue; }
            set { SetSimpleProperty("Action", value, MobileObjectType.Text); }
        }

        /// <summary>
        /// Only Transform returns a value, the rendered HTML; every other action returns null.
        /// Create+Validate awaits creation before validation, so the validator reads the XML just
        /// written to the items.
        /// </summary>
        protected override async Task<object> OnExecuteAsync(ActivityContext context)
        {
            switch (this.Action)
            {
                case ActionCreate:
                    await ExecuteCreateAsync(context).ConfigureAwait(false);
                    break;
                case ActionValidate:
                    await ExecuteValidateAsync(context).ConfigureAwait(false);
                    break;
                case ActionCreateValidate:
                    await ExecuteCreateAsync(context).ConfigureAwait(false);
                    await ExecuteValidateAsync(context).ConfigureAwait(false);
                    break;
                case ActionSign:
                    await ExecuteSignAsync(context).ConfigureAwait(false);
                    break;
                case ActionPush:
                    await ExecutePushAsync(context).ConfigureAwait(false);
                    break;
                case ActionTransform:
                    // Transform depends on server-side XSLT stylesheets and is refused when the
                    // default host side is the client.
                    if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                    {
                        throw new Exception("Transform must be run on the server");
                    }
                    return await ExecuteTransformAsync(context).ConfigureAwait(false);
                default:
                    // Reached for a null or misspelled Action; the message echoes the value that
                    // was received.
                    throw new IndexOutOfRangeException("Unknown action '" + this.Action + "'");
            }
            return null;
        }

        /// <summary>
        /// Reads XML nodes in document order until the first xml-stylesheet processing instruction
        /// and returns its href value. The value must end in .xsl (in any letter case) and contain
        /// only letters, digits, dots and underscores. For example, href="CDA_PL_IG_1.3.2.xsl"
        /// returns CDA_PL_IG_1.3.2.xsl, while href="xsl/a.xsl" fails the pattern and throws. When
        /// no such instruction exists, the loop ends and the method throws.
        /// </summary>
        private string GetStylesheetName(string xml)
        {
            if (xml == null)
            {
                throw new ArgumentNullException(nameof(xml));
            }

            using (var xtr = XmlReader.Create(new StringReader(xml)))
            {
                // Move to the current node since reading prolog
                while (xtr.Read())
                {
                    if (xtr.NodeType == XmlNodeType.ProcessingInstruction && xtr.Name == "xml-stylesheet")
                    {
                        var val = xtr.Value;
                        // Adding 6, the length of href=", moves n1 to the first character of the
                        // value; the next line cuts up to the closing quote.
                        var n1 = val.IndexOf("href=\"", StringComparison.Ordinal) + 6;
                        val = val.Substring(n1, val.IndexOf('"', n1) - n1);
                        // The pattern rejects slashes, colons, spaces and similar characters, so
                        // only a bare file name reaches XmlDocumentWriter.GetTransform.
                        if (val.ToLowerInvariant().EndsWith(".xsl") && Regex.IsMatch(val, "^[a-zA-Z0-9._]+$"))
                        {
                            return val;
                        }
                        throw new Exception("xml-stylesheet not supported: " + val);
                    }
                }
            }
            throw new Exception("xml-stylesheet not found");
        }

        /// <summary>
        /// Works in one of two modes. If a Content binding exists, its XML is transformed directly.
        /// Otherwise the XML of all child items of the source is combined in one transform, with
        /// package key and code parameters taken from the source.
        /// </summary>
        private async Task<string> ExecuteTransformAsync(ActivityContext context)
        {
            if (ContainsActivityBinding("Content")) // XML provided
            {
                var xml = (await ExecuteAsync("Content", context).ConfigureAwait(false))?.ToString();
                // A null Content value gives an empty string, not an exception. Non-string values
                // are turned to text with ToString.
                if (xml == null)
                {
                    return string.Empty;
                }
                return XmlDocumentWriter.Transform(XmlDocumentWriter.GetTransform(GetStylesheetName(xml)), xml);
            }
            else // XML generated automatically by items from DataItem
            {
                // ExternalId and PIN are the source properties that the CezRecepta push fills with
                // the package key and code. Until a push has stored both, this branch returns an
                // empty string.
                DataItem di = await GetDocumentSourceAsync(context).ConfigureAwait(false);
                DocumentConfiguration cfg = GetDocumentConfigurationForRecepta(context, di).Document;

                string kluczPakietu = await di.GetStringAsync(cfg.ExternalId).ConfigureAwait(false);
                string kodPakietu = await di.GetStringAsync(cfg.PIN).ConfigureAwait(false);
                if (string.IsNullOrEmpty(kluczPakietu) || string.IsNullOrEmpty(kodPakietu))
                {
                    return string.Empty;
                }

                string stylesheetName = null;
                // With no child items there is nothing to render, and the result is an empty
                // string.
                List<DataItem> items = await di.GetChildrenAsync(cfg.Items).ConfigureAwait(false);
                if (items.Count == 0)
                {
                    return string.Empty;
                }
                List<string> pozycje = new List<string>();
                // Every item must carry XML, and all items must name the same stylesheet. The
                // first item fixes the expected name, and a later item naming a different
                // stylesheet stops the loop with an HTML message naming both. A null document also
                // stops it, returning an HTML message in place of a transform.
                foreach (DataItem item in items)
                {
                    var xml = await item.GetStringAsync(cfg.ItemConfiguration.Document).ConfigureAwait(false);
                    if (xml == null)
                    {
                        return "<p>Brak dokumentu</p>";
                    }
                    pozycje.Add(xml);

                    var stylesheetNameTemp = GetStylesheetName(xml);
                    if (stylesheetNameTemp == null)
                    {
                        return string.Empty;
                    }

                    if (stylesheetName == null)
                    {
                        stylesheetName = stylesheetNameTemp;
                    }

                    if (stylesheetName != stylesheetNameTemp)
                    {
                        return "<p>Pozycje mają różne style: '" + stylesheetName + "', '" + stylesheetNameTemp + "'</p>";
                    }
                }

                // Only the two CDA_PL_IG stylesheet names are accepted, and both map to one
                // combined stylesheet. Any other name returns an HTML message naming it. info32
                // marks that the page-size rewrite below must be applied.
                bool info32 = false;
                switch (stylesheetName)
                {
                    case "CDA_PL_IG_1.3.1.xsl":
                    case "CDA_PL_IG_1.3.2.xsl":
                        stylesheetName = "pl_informacja_o_receptach_1.3.2.xsl";
                        info32 = true;
                        break;
                    default:
                        return $"<p>Nieobsługiwany styl '{stylesheetName}'</p>";
                }
                var trans = XmlDocumentWriter.GetTransform(stylesheetName);

                // The first item's XML is the transform input. Each further item is parsed and
                // passed as a node-set parameter named by its 1-based position. With three items,
                // item 0 is the input and items 1 and 2 arrive as doc2 and doc3. A parse failure
                // here is not caught below and propagates.
                var argumentList = new XsltArgumentList();
                argumentList.AddParam("SVG", "", "enabled");
                argumentList.AddParam("kluczPakietu", "", kluczPakietu);
                argumentList.AddParam("kodPakietu", "", kodPakietu);
                for (int i=1; i<pozycje.Count; i++)
                {
                    XmlDocument document = new XmlDocument();
                    document.LoadXml(pozycje[i]);
                    argumentList.AddParam($"doc{i+1}", "", document);
                }
                // Only XSLT errors are caught. They are logged and returned as a red HTML
                // paragraph holding the exception message, so the caller still receives a string.
                try
                {
                    var result = XmlDocumentWriter.Transform(trans, pozycje[0], argumentList);
                    if (info32)
                    {
                        // Rewrites two exact CSS substrings in the output, a fixed 80mm width to
                        // 100% and the page size to 99mm by 210mm. Output that lacks these exact
                        // strings is left unchanged.
                        result = result.Replace("width: 80mm;", "width: 100%;").Replace("size: 105mm 297mm;", "size: 99mm 210mm;");
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "XSLT Error");
                    return "<p color='red'>" + ex.Message + "</p>";
                }
            }
        }

        /// <summary>
        /// Signs each child item's XML with the resolved certificate and writes the signed text
        /// back to the same property. Items are processed in order, so when item n fails, items
        /// before it keep their signed XML. The error is mailed to support and rethrown.
        /// </summary>
        private async Task ExecuteSignAsync(ActivityContext context)
        {
            DataItem di = await GetDocumentSourceAsync(context).ConfigureAwait(false);

            DocumentServiceConfiguration cfgService = GetDocumentConfigurationForRecepta(context, di);
            try
            {
                DocumentConfiguration cfg = cfgService.Document;
                var cert = await GetCertificateAsync(context).ConfigureAwait(false);
                // A missing or null SignatureType falls back to XAdES-BES. Any other value throws
                // inside the try block, so it is also reported by mail.
                string signatureType = (await ExecuteAsync("SignatureType", context).ConfigureAwait(false))?.ToString() ?? SignatureTypeXAdESBES;
                string propertyNameDocument = cfg.ItemConfiguration.Document;
                List<DataItem> items = await di.GetChildrenAsync(cfg.Items).ConfigureAwait(false);
                foreach (DataItem item in items)
                {
                    string xml = await item[propertyNameDocument].GetStringAsync().ConfigureAwait(false);
                    string xmlSigned;
                    if (signatureType == SignatureTypeXAdESBES)
                    {
                        (var xmlDocument, var nsmgr) = ClinicalDocumentWriter.LoadXmlDocument(xml);
                        // When SetSignatureCode returns true, the re-serialised document replaces
                        // the loaded text, so the XML that gets signed includes the "S" code.
                        if (ClinicalDocumentWriter.SetSignatureCode(xmlDocument, nsmgr, "S"))
                        {
                            xml = xmlDocument.OuterXml;
                        }
                        xmlSigned = Signature.SignWithXAdES(cert, xml);
                    }
                    else
                    {
                        throw new IndexOutOfRangeException("Unknown SignatureType '" + signatureType + "'");
                    }
                    // The item is edited only when signing changed the text, which avoids an edit
                    // that would store the same value.
                    if (xmlSigned != xml)
                    {
                        await item.EditAsync(async diItem =>
                        {
                            await diItem[propertyNameDocument].SetValueAsync(xmlSigned).ConfigureAwait(false);
                        }).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                await SendErrorAsync(context, "Document sign error", cfgService, di, ex).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// The CertificateSource binding takes precedence. Its value must be a DataItem whose
        /// object defines a CertificateBinding, and that binding produces the certificate.
        /// Otherwise the Certificate binding must yield a byte array, and any other value, null
        /// included, throws because the as cast gives null. CertificatePassword is optional;
        /// without it, the certificate is loaded from the bytes alone.
        /// </summary>
        private async Task<System.Security.Cryptography.X509Certificates.X509Certificate2> GetCertificateAsync(ActivityContext context)
        {
            if (ContainsActivityBinding("CertificateSource")) // Certyfikat podany jako DataItem
            {
                var di = await GetObjectSourceAsync(context, "CertificateSource").ConfigureAwait(false) as DataItem;
                if (di == null)
                {
                    throw new Exception("CertificateSource is missing (DataItem expected)");
                }
                var bind = di.MobileObject.CertificateBinding;
                if (bind == null)
                {
                    throw new Exception("CertificateBinding is missing in '" + di.ObjectName + "'");
                }
                return await bind.GetCertificateAsync(di).ConfigureAwait(false);
            }
            else // Certyfikat podany jako Activity binding
            {
                var certificateContent = (await ExecuteAsync("Certificate", context).ConfigureAwait(false) as byte[]) ?? throw new NullReferenceException("Certificate missing");
                string password = (await ExecuteAsync("CertificatePassword", context).ConfigureAwait(false))?.ToString();
                return password != null ?
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateContent, password) :
                    new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateContent);
            }
        }

        /// <summary>
        /// Validation only calls the remote service for the CezRecepta gateway; for ZusZla the
        /// method returns without doing anything. All item XML is collected in child order and sent
        /// as one package. A service failure is mailed to support and rethrown.
        /// </summary>
        private async Task ExecuteValidateAsync(ActivityContext context)
        {
            DataItem di = await GetDocumentSourceAsync(context).ConfigureAwait(false);

            DocumentServiceConfiguration cfgService = GetDocumentConfigurationForRecepta(context, di);
            if (cfgService.Gateway == DocumentGateway.CezRecepta)
            {
                if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                {
                    throw new Exception("Validate must be run on the server");
                }
                try
                {
                    DocumentConfiguration cfg = cfgService.Document;
                    string propertyNameDocument = cfg.ItemConfiguration.Document;
                    List<DataItem> items = await di.GetChildrenAsync(cfg.Items).ConfigureAwait(false);
                    List<string> xmlItems = new List<string>();
                    foreach (DataItem item in items)
                    {
                        string xml = await item[propertyNameDocument].GetStringAsync().ConfigureAwait(false);
                        xmlItems.Add(xml);
                    }
                    var service = ServiceProvider.Instance.GetServices<IObsługaReceptyClient>(true);
                    // The client is initialised with the configuration and the source item before
                    // the package call is made.
                    await service.InitializeAsync(cfgService, di).ConfigureAwait(false);
                    await service.WeryfikacjaPakietuReceptAsync(xmlItems.ToArray()).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    await SendErrorAsync(context, "Document validation error", cfgService, di, ex).ConfigureAwait(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends an error report on a best-effort basis. Nothing is sent when the application has
        /// no support email. The body holds the source item key, the gateway and the full exception
        /// text. Any failure while sending is logged as a warning and swallowed, so the caller's
        /// throw rethrows the original exception and not the mail error.
        /// </summary>
        private static async Task SendErrorAsync(ActivityContext context, string subject, DocumentServiceConfiguration cfgService, DataItem di, Exception ex)
        {
            try
            {
                var supportEmail = context.MobileHost.Application.SupportEmail;
                if (supportEmail != null)
                {
                    await context.MobileHost.Task.SendMessageAsync(new Message
                    {
                        Subject = subject,
                        Body = $"Item: {di?.GetDataItemKeyInternal().GetSerializedValue(true)}\nGateway: {cfgService.Gateway}\nException:\n{ex}",
                        To = supportEmail
                    }).ConfigureAwait(false);
                }
            }
            catch (Exception exFail)
            {
                Log.Warn(exFail, subject + " exception");
            }
        }

        /// <summary>
        /// For CezRecepta, sends all item XML as one package and stores what comes back. Each item
        /// receives its position key in ItemConfiguration.ExternalId. The source receives the
        /// package key in ExternalId and the code in PIN, which are the values Transform later
        /// requires.
        /// </summary>
        private async Task ExecutePushAsync(ActivityContext context)
        {
            DataItem di = await GetDocumentSourceAsync(context).ConfigureAwait(false);

            DocumentServiceConfiguration cfgService = GetDocumentConfigurationForRecepta(context, di);
            try
            {
                DocumentConfiguration cfg = cfgService.Document;

                switch (cfgService.Gateway)
                {
                    case DocumentGateway.CezRecepta:
                        {
                            if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                            {
                                throw new Exception("Push must be run on the server");
                            }

                            string propertyNameDocument = cfg.ItemConfiguration.Document;
                            List<DataItem> items = await di.GetChildrenAsync(cfg.Items).ConfigureAwait(false);
                            List<string> xmlItems = new List<string>();
                            foreach (DataItem item in items)
                            {
                                string xml = await item[propertyNameDocument].GetStringAsync().ConfigureAwait(false);
                                xmlItems.Add(xml);
                            }
                            var service = ServiceProvider.Instance.GetServices<IObsługaReceptyClient>(true);
                            await service.InitializeAsync(cfgService, di).ConfigureAwait(false);
                            // Keys are read by the same index the items were sent in, so
                            // result.KluczePozycji must hold at least items.Count entries in that
                            // order.
                            var result = await service.ZapisPakietuReceptAsync(xmlItems.ToArray()).ConfigureAwait(false);
                            for (int i = 0; i < items.Count; i++)
                            {
                                DataItem pozycja = items[i];
                                // Copying i gives each lambda its own value. A for-loop variable
                                // is shared across iterations, so a lambda that ran after the loop
                                // moved on would otherwise read a later index.
                                int index = i;
                                await pozycja.EditAsync(async diPozycja =>
                                {
                                    await diPozycja[cfg.ItemConfiguration.ExternalId].SetValueAsync(result.KluczePozycji[index]).ConfigureAwait(false);
                                }).ConfigureAwait(false);
                            }
                            // The source item is edited only after every item has received its
                            // key. A failure partway through leaves earlier items updated and the
                            // source unchanged.
                            await di.EditAsync(async diRecepta =>
                            {
                                await diRecepta[cfg.ExternalId].SetValueAsync(result.Klucz).ConfigureAwait(false);
                                await diRecepta[cfg.PIN].SetValueAsync(result.Kod).ConfigureAwait(false);
                            }).ConfigureAwait(false);
                            break;
                        }

                    case DocumentGateway.CezReceptaAnulowanie:
                        {
                            if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                            {
                                throw new Exception("Push must be run on the server");
                            }
                            // The variable named propertyNameDocument holds the value stored in
                            // the source's ExternalId property, not a property name. It is sent
                            // together with the source's own Document XML.
                            string propertyNameDocument = await di[cfg.ExternalId].GetStringAsync().ConfigureAwait(false);
                            string xml = await di[cfg.Document].GetStringAsync().ConfigureAwait(false);

                            IObsługaReceptyClient service = ServiceProvider.Instance.GetServices<IObsługaReceptyClient>(true);
                            await service.InitializeAsync(cfgService, di).ConfigureAwait(false);
                            await service.ZapisDokumentuAnulowaniaReceptyAsync(propertyNameDocument, xml).ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                await SendErrorAsync(context, "Document push error", cfgService, di, ex).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>
        /// Fills a Document from the configuration and the source, then generates XML for each item
        /// with the writer that matches the gateway. All XML is generated before the first edit, so
        /// a failure during generation leaves every item untouched. Then each item receives its
        /// XML. CezRecepta items also get a 1-based Position, and ZusZla items also get the copy
        /// XML.
        /// </summary>
        private async Task ExecuteCreateAsync(ActivityContext context)
        {
            DataItem di = await GetDocumentSourceAsync(context).ConfigureAwait(false);

            DocumentServiceConfiguration cfgService = GetDocumentConfigurationForRecepta(context, di);
            DocumentConfiguration cfg = cfgService.Document;
            Document doc = new Document();
            await doc.FillAsync(cfg, di).ConfigureAwait(false);

            int itemsCount = doc.Items.Count;
            string[] xmlItems = new string[itemsCount];
            string[] xmlCopyItems = new string[itemsCount];
            for (int index = 0; index < itemsCount; index++)
            {
                switch (cfgService.Gateway)
                {
                    case DocumentGateway.CezRecepta:
                    case DocumentGateway.CezReceptaAnulowanie:
                        if (MobileAction.DefaultMobileHostSide == MobileHostSide.Client)
                        {
                            throw new Exception("Create ClinicalDocument must be run on the server");
                        }
                        // One writer instance is created per item and given the item index, so
                        // each item's XML comes from a fresh writer.
                        ClinicalDocumentType type = cfgService.Gateway == DocumentGateway.CezRecepta ? ClinicalDocumentType.Recepta : ClinicalDocumentType.ReceptaAnulowanie;
                        ClinicalDocumentWriter cdw = new ClinicalDocumentWriter(type);
                        await cdw.WriteDocumentAsync(cfg, di, index).ConfigureAwait(false);
                        xmlItems[index] = cdw.GetXml();
                        break;
                    case DocumentGateway.ZusZla:
                        {
                            ZusZlaWriter zzw = new ZusZlaWriter();
                            await zzw.WriteDocumentAsync(cfg, di, index).ConfigureAwait(false);
                            xmlItems[index] = zzw.GetXml();
                            xmlCopyItems[index] = zzw.GetXmlCopy();
                            break;
                        }
                }
            }
            for (int index = 0; index < xmlItems.Length; index++)
            {
                int indexLocal = index;
                await doc.Items[index].DataItem.EditAsync(async diRecepta =>
                {
                    if (cfgService.Gateway == DocumentGateway.CezRecepta)
                    {
                        // Position is 1-based: the item at index 0 is stored as 1 and the item at
                        // index 2 as 3.
                        await diRecepta[cfg.ItemConfiguration.Position].SetValueAsync(indexLocal + 1).ConfigureAwait(false);
                    }
                    await diRecepta[cfg.ItemConfiguration.Document].SetValueAsync(xmlItems[indexLocal]).ConfigureAwait(false);
                    if (cfgService.Gateway == DocumentGateway.ZusZla)
                    {
                        await diRecepta[cfg.ItemConfiguration.DocumentCopy].SetValueAsync(xmlCopyItems[indexLocal]).ConfigureAwait(false);
                    }
                }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The `is not` pattern sends both a null result and a non-DataItem value to the same
        /// exception.
        /// </summary>
        private async Task<DataItem> GetDocumentSourceAsync(ActivityContext context)
        {
            if ((await GetObjectSourceAsync(context, "Source").ConfigureAwait(false) is not DataItem di))
            {
                throw new Exception("Source is missing (DataItem expected)");
            }
            return di;
        }

        /// <summary>
        /// Picks the first configuration whose Id equals this activity's Name, so with duplicate
        /// Ids the earlier one wins. It then requires the CezRecepta or ZusZla gateway, and the
        /// source's ObjectName must equal the configured query object. The item Document property
        /// must be set, and ZusZla also needs DocumentCopy. Every check throws an exception naming
        /// the offending value.
        /// </summary>
        private DocumentServiceConfiguration GetDocumentConfigurationForRecepta(ActivityContext context, DataItem diDoc)
        {
            var cfgService = context.MobileHost.Application.DocumentServiceConfigurations.FirstOrDefault(i => i.Id == this.Name);
            if (cfgService == null)
            {
                throw new Exception("DocumentServiceConfiguration '" + Name + "' is missing");
            }
            if (cfgService.Gateway != DocumentGateway.CezRecepta &&
                cfgService.Gateway != DocumentGateway.ZusZla)
            {
                throw new Exception($"Invalid gateway '{cfgService.Gateway}' (expected 'CezRecepta'/'ZusZla')");
            }

            var cfg = cfgService.Document;
            if (cfg.Query.ObjectName != diDoc.ObjectName)
            {
                throw new Exception("Invalid object name '" + diDoc.ObjectName + "' (expected '" + cfg.Query.ObjectName + "')");
            }
            if (cfgService.Gateway == DocumentGateway.CezRecepta ||
                cfgService.Gateway == DocumentGateway.ZusZla)
            {
                if (cfg.ItemConfiguration.Document == null)
                {
                    throw new Exception("Document property not set");
                }
            }
            if (cfgService.Gateway == DocumentGateway.ZusZla &&
                cfg.ItemConfiguration.DocumentCopy == null)
            {
                throw new Exception("DocumentCopy property not set");
            }
            return cfgService;
        }
    }
}
