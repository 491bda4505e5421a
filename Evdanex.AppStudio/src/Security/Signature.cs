/*
 * Builds an enveloped XAdES-BES signature over an XML document with
 * System.Security.Cryptography.Xml. SignWithXAdES loads the text and sets up a SignedXml subclass
 * with two references: one to the whole document without its signature, and one to the
 * SignedProperties element. CreateQualifyingProperties builds those properties, and SignWithXAdES
 * places them in a ds:Object of the signature. Because that element lives inside the signature
 * rather than the document, the nested XAdESSignedXml resolves its Id through the signature's
 * objects while digests are computed. The signed document comes back as a string, with the
 * signature appended to its root.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Evdanex.AppStudio.Security
{
    /// <summary>
    /// XML signatures of documents (e-prescriptions and other clinical documents).
    /// </summary>
    public static class Signature
    {
        public const string XAdESNamespace = "http://uri.etsi.org/01903/v1.3.2#";
        /// <summary>
        /// Type URI put on the reference to the signed properties, so verifiers can tell that
        /// reference apart from the one over the document.
        /// </summary>
        public const string SignedPropertiesType = "http://uri.etsi.org/01903#SignedProperties";

        /// <summary>
        /// Signs the whole document with an enveloped XAdES-BES signature: a ds:Signature
        /// appended to the root element, covering the document (without the signature) and the
        /// signed properties (signing time and the digest of the signing certificate), with the
        /// certificate in KeyInfo. RSA keys sign with RSA-SHA256, EC keys with ECDSA-SHA256.
        /// </summary>
        public static string SignWithXAdES(X509Certificate2 certificate, string xml)
        {
            if (certificate == null)
                throw new ArgumentNullException(nameof(certificate));
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));

            // RSA is tried first; a certificate with an EC key gives null there and falls through
            // to GetECDsaPrivateKey. Both give null when the certificate has no private key, which
            // the check below turns into an exception.
            AsymmetricAlgorithm key = (AsymmetricAlgorithm)certificate.GetRSAPrivateKey() ?? certificate.GetECDsaPrivateKey();
            if (key == null)
                throw new InvalidOperationException("The certificate has no private key to sign with");

            // Whitespace is part of the canonical form that gets digested, so it is kept exactly
            // as given; otherwise the digested bytes could differ from the returned text.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);

            // One random id, 32 hex digits in the N format, suffixes both Ids, so the signature
            // and its properties get matching names that are unlikely to clash with Ids already in
            // the document.
            var id = Guid.NewGuid().ToString("N");
            var signatureId = "Signature-" + id;
            var signedPropertiesId = "SignedProperties-" + id;

            var signedXml = new XAdESSignedXml(doc) { SigningKey = key };
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = key is RSA
                ? SignedXml.XmlDsigRSASHA256Url
                : "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";

            // The empty URI means the whole document. The enveloped transform removes the
            // ds:Signature before digesting, so appending the signature afterwards leaves this
            // digest valid.
            var documentReference = new Reference(string.Empty) { DigestMethod = SignedXml.XmlDsigSHA256Url };
            documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            documentReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(documentReference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;

            var qualifyingProperties = CreateQualifyingProperties(doc, certificate, signatureId, signedPropertiesId);
            // SelectNodes(".") wraps the single QualifyingProperties element in the XmlNodeList
            // that DataObject.Data takes.
            signedXml.AddObject(new DataObject { Data = qualifyingProperties.SelectNodes(".") });

            // The "#SignedProperties-..." fragment is not in the document itself; only the
            // GetIdElement override below can resolve it.
            var propertiesReference = new Reference("#" + signedPropertiesId)
            {
                Type = SignedPropertiesType,
                DigestMethod = SignedXml.XmlDsigSHA256Url
            };
            propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(propertiesReference);

            // Digests each reference, then signs SignedInfo with the key. The second reference
            // needs the properties to be resolvable through the added DataObject at this point.
            signedXml.ComputeSignature();

            // ImportNode with deep = true copies the Signature element into doc so it can be
            // appended there. It goes in only after signing, and the enveloped transform leaves it
            // out of the document digest.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        private static XmlElement CreateQualifyingProperties(XmlDocument doc, X509Certificate2 certificate, string signatureId, string signedPropertiesId)
        {
            // Both helpers create elements owned by doc, carrying the xades or ds prefix, so the
            // finished tree can sit inside the signature without being imported.
            XmlElement Xades(string name) => doc.CreateElement("xades", name, XAdESNamespace);
            XmlElement Ds(string name, string text = null)
            {
                var e = doc.CreateElement("ds", name, SignedXml.XmlDsigNamespaceUrl);
                if (text != null)
                    e.InnerText = text;
                return e;
            }

            var qualifyingProperties = Xades("QualifyingProperties");
            // Points back at the Signature Id, tying these properties to this one signature.
            qualifyingProperties.SetAttribute("Target", "#" + signatureId);

            var signedProperties = Xades("SignedProperties");
            signedProperties.SetAttribute("Id", signedPropertiesId);
            qualifyingProperties.AppendChild(signedProperties);

            var signedSignatureProperties = Xades("SignedSignatureProperties");
            signedProperties.AppendChild(signedSignatureProperties);

            var signingTime = Xades("SigningTime");
            // UTC at second precision; T and Z are copied literally by the custom format, and Z is
            // correct because the time is UtcNow.
            signingTime.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            signedSignatureProperties.AppendChild(signingTime);

            var signingCertificate = Xades("SigningCertificate");
            signedSignatureProperties.AppendChild(signingCertificate);
            var cert = Xades("Cert");
            signingCertificate.AppendChild(cert);

            var certDigest = Xades("CertDigest");
            var digestMethod = Ds("DigestMethod");
            digestMethod.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
            certDigest.AppendChild(digestMethod);
            // SHA-256 over the certificate's full encoded bytes (RawData), Base64-encoded,
            // matching the DigestMethod written just above.
            certDigest.AppendChild(Ds("DigestValue", Convert.ToBase64String(SHA256.HashData(certificate.RawData))));
            cert.AppendChild(certDigest);

            var issuerSerial = Xades("IssuerSerial");
            issuerSerial.AppendChild(Ds("X509IssuerName", certificate.IssuerName.Name));
            // The serial number is written in decimal, as XML-DSig requires.
            var serial = new BigInteger(certificate.GetSerialNumber(), isUnsigned: true, isBigEndian: false);
            // GetSerialNumber returns the bytes least significant first, hence isBigEndian: false,
            // and isUnsigned keeps a high top bit from reading as negative. Example: bytes {0x2C,
            // 0x01} become 0x012C = 300.
            issuerSerial.AppendChild(Ds("X509SerialNumber", serial.ToString(CultureInfo.InvariantCulture)));
            cert.AppendChild(issuerSerial);

            return qualifyingProperties;
        }

        /// <summary>
        /// SignedXml that also finds the Id of an element inside the signature's own objects (the
        /// signed properties), which the base class looks for only in the document.
        /// </summary>
        private sealed class XAdESSignedXml : SignedXml
        {
            public XAdESSignedXml(XmlDocument document) : base(document)
            {
            }

            /// <summary>
            /// SignedXml calls this to resolve a "#id" reference. When the base lookup in the
            /// document fails, each node of each DataObject added to this signature is searched in
            /// turn.
            /// </summary>
            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                var element = base.GetIdElement(document, idValue);
                if (element != null)
                    return element;
                foreach (DataObject dataObject in Signature.ObjectList)
                {
                    foreach (XmlNode node in dataObject.Data)
                    {
                        // Takes e itself when its Id attribute matches, otherwise e's first
                        // descendant element with that Id. A non-element node, or no match, moves
                        // on to the next node.
                        if (node is XmlElement e && (e.GetAttribute("Id") == idValue
                            ? e : e.SelectSingleNode($"descendant::*[@Id='{idValue}']")) is XmlElement found)
                            return found;
                    }
                }
                return null;
            }
        }
    }
}
