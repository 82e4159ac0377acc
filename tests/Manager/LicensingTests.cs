/*
 * Signs a licence with an enveloped XML signature and checks that CheckLicenceSignatureOnly
 * refuses it when verified with another public key, when a signed value was changed, or when no
 * signature is present. The extern alias selects the Licensing class of the manager's assembly.
 */
extern alias manager;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace CRMTapiInterface.Tests.Manager
{
    public class LicensingTests
    {
        private static string Sign(RSA key, string licence)
        {
            // Whitespace is kept so the document checked later is byte for byte the one that was
            // signed.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(licence);
            var signed = new SignedXml(doc) { SigningKey = key };
            // The empty URI signs the whole document; the enveloped transform leaves the signature
            // element out of the digest, so appending it afterwards keeps the digest valid.
            var reference = new Reference(string.Empty);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }

        [Fact]
        public void LicenceSignedByAnotherKeyTamperedOrUnsignedIsRefused()
        {
            const string licence = "<tapi><orgname>torvarixdemo</orgname><tapilines>50</tapilines><version>8.1.0</version></tapi>";
            using (var signer = new RSACryptoServiceProvider(1024))
            using (var other = new RSACryptoServiceProvider(1024))
            {
                string key = Sign(signer, licence);
                using (var check = new manager::Torvarix.Crm.Licensing(other.ToXmlString(false)))
                    Assert.False(check.CheckLicenceSignatureOnly(key, out XmlDocument refused) || refused != null);
                using (var check = new manager::Torvarix.Crm.Licensing("<RSAKeyValue>RSA_KEY_PLACEHOLDER</RSAKeyValue>"))
                    Assert.False(check.CheckLicenceSignatureOnly(key, out _));
                using (var check = new manager::Torvarix.Crm.Licensing(signer.ToXmlString(false)))
                {
                    // Raising the line count from 50 to 500 changes the digest, so the signer's
                    // own key refuses it.
                    Assert.False(check.CheckLicenceSignatureOnly(key.Replace(">50<", ">500<"), out _));
                    Assert.False(check.CheckLicenceSignatureOnly(licence, out _));
                }
            }
        }
    }
}
