/*
 * Maps a certificate's content, password and details onto named properties of a DataItem.
 * GetCertificateAsync reads the certificate bytes and an optional password from the properties
 * named by Content and Password, and builds an X509Certificate2 from them. OnChangeAsync calls it
 * and writes the friendly name, subject, issuer, validity dates and thumbprint into whichever
 * target properties are named. Each member holds a property name, not the value itself, and a null
 * name means that field is skipped.
 */
using Evdanex.AppStudio.Runtime;
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Evdanex.AppStudio.Model
{
    [DataContract]
    public class CertificateBinding
    {
        [DataMember]
        public string Content { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public string Subject { get; set; }

        [DataMember]
        public string Issuer { get; set; }

        [DataMember]
        public string NotBefore { get; set; }

        [DataMember]
        public string NotAfter { get; set; }

        [DataMember]
        public string Thumbprint { get; set; }

        [DataMember]
        public string KeyAlias { get; set; }

        [DataMember]
        public string KeyPassword { get; set; }

        /// <summary>
        /// FriendlyName, Subject, Issuer, NotBefore, NotAfter, Thumbprint
        /// DataItemů se může zapsat jakýkoliv obsah X509Certificate2 objektu.
        /// </summary>
        public async Task OnChangeAsync(DataItem di)
        {
            // The certificate is disposed after its fields are copied; a null result passes
            // through using without error, and nothing is written.
            using (var cert = await GetCertificateAsync(di).ConfigureAwait(false))
            {
                if (cert != null)
                {
                    if (this.FriendlyName != null)
                        await di[this.FriendlyName].SetValueAsync(cert.FriendlyName).ConfigureAwait(false);
                    if (this.Subject != null)
                        await di[this.Subject].SetValueAsync(cert.Subject).ConfigureAwait(false);
                    if (this.Issuer != null)
                        await di[this.Issuer].SetValueAsync(cert.Issuer).ConfigureAwait(false);
                    // X509Certificate2.NotBefore and NotAfter are DateTime values, so the target
                    // properties receive DateTime values rather than text.
                    if (this.NotBefore != null)
                        await di[this.NotBefore].SetValueAsync(cert.NotBefore).ConfigureAwait(false);
                    if (this.NotAfter != null)
                        await di[this.NotAfter].SetValueAsync(cert.NotAfter).ConfigureAwait(false);
                    if (this.Thumbprint != null)
                        await di[this.Thumbprint].SetValueAsync(cert.Thumbprint).ConfigureAwait(false);
                }
            }
        }

        public async Task<X509Certificate2> GetCertificateAsync(DataItem di)
        {
            // Jedina podrzana verzija je ta sa PFX file
            if (this.KeyAlias != null || this.KeyPassword != null)
            {
                // Ako je korišćen keystore nije važeći, mora sa PFX
                return null;
            }

            // Content must name a binary property; when it holds no bytes there is no certificate.
            byte[] content = await di.GetBinaryAsync(Content).ConfigureAwait(false);
            if (content == null)
                return null;
            string text = null;
            // The password is read only when a property name is configured, and a null value read
            // from it falls back to loading the bytes without a password.
            if (this.Password != null)
                text = await di.GetStringAsync(Password).ConfigureAwait(false);
            if (text != null)
                return new X509Certificate2(content, text);
            return new X509Certificate2(content);
        }
    }
}
