using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Torvarix.Crm
{
    /// <summary>
    /// Checks a licence key: an XML document (root "tapi" or "TapiInterface" with orgname,
    /// organizationid, version, tapilines and optionally expirationdate) carrying an enveloped
    /// XML signature (RSA). The signature must verify against the public key given to the
    /// constructor; a key that cannot be read refuses every licence.
    /// </summary>
    public class Licensing : IDisposable
    {
        private RSACryptoServiceProvider _rsa;

        public Licensing(string rsaKeyXml)
        {
            var rsa = new RSACryptoServiceProvider();
            try
            {
                rsa.FromXmlString(rsaKeyXml);
                _rsa = rsa;
            }
            catch (Exception)
            {
                // Unreadable public key: nothing can be verified.
                rsa.Dispose();
            }
        }

        /// <summary>
        /// Verifies the signature of the licence key only (no content checks).
        /// Returns the licence document when the signature is valid, else null and false.
        /// </summary>
        public bool CheckLicenceSignatureOnly(string key, out XmlDocument doc)
        {
            doc = null;
            if (_rsa == null || string.IsNullOrWhiteSpace(key))
                return false;
            try
            {
                var licence = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                licence.LoadXml(key);
                XmlNodeList signatures = licence.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (signatures.Count != 1)
                    return false;
                var signedXml = new SignedXml(licence);
                signedXml.LoadXml((XmlElement)signatures[0]);
                if (!signedXml.CheckSignature(_rsa))
                    return false;
                doc = licence;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _rsa?.Dispose();
            _rsa = null;
        }
    }
}
