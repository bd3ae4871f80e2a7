// Stands in for the AspNetSaml package, which the registry here does not serve.
using System.IO.Compression;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Saml
{
    public class AuthRequest(string issuer, string assertionConsumerServiceUrl)
    {
        public string GetRedirectUrl(string samlEndpoint, string relayState)
        {
            XNamespace samlp = "urn:oasis:names:tc:SAML:2.0:protocol", saml = "urn:oasis:names:tc:SAML:2.0:assertion";
            var request = new XElement(samlp + "AuthnRequest", new XAttribute("ID", "_" + Guid.NewGuid()), new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", DateTime.UtcNow.ToString("o")), new XAttribute("AssertionConsumerServiceURL", assertionConsumerServiceUrl),
                new XElement(saml + "Issuer", issuer));
            var deflated = new MemoryStream();
            using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal))
                deflate.Write(Encoding.UTF8.GetBytes(request.ToString(SaveOptions.DisableFormatting)));
            var url = samlEndpoint + "?SAMLRequest=" + Uri.EscapeDataString(Convert.ToBase64String(deflated.ToArray()));
            return relayState == null ? url : url + "&RelayState=" + Uri.EscapeDataString(relayState);
        }
    }

    public class Response
    {
        private readonly X509Certificate2 certificate;
        private readonly XmlDocument xml = new() { PreserveWhitespace = true };
        private readonly XmlNamespaceManager ns;

        public Response(string certificateStr, string responseString)
        {
            certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certificateStr));
            xml.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(responseString)));
            ns = new XmlNamespaceManager(xml.NameTable);
            ns.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
        }

        public bool IsValid()
        {
            var signedXml = new SignedXml(xml);
            // In this stub, a reply with no Signature element makes LoadXml get null and throw,
            // whereas the package's IsValid returns false. The stub also skips the package's check
            // that the signature reference points at the response or assertion ID.
            signedXml.LoadXml((XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            var expiry = xml.SelectSingleNode("//saml:Conditions/@NotOnOrAfter", ns);
            return signedXml.CheckSignature(certificate, true)
                && (expiry == null || XmlConvert.ToDateTime(expiry.Value, XmlDateTimeSerializationMode.Utc) > DateTime.UtcNow);
        }

        public string GetNameID() => xml.SelectSingleNode("//saml:Assertion/saml:Subject/saml:NameID", ns).InnerText;

        public string GetCustomAttribute(string attr) => xml.SelectSingleNode($"//saml:Attribute[@Name='{attr}']/saml:AttributeValue", ns)?.InnerText;

        public string GetEmail() => GetCustomAttribute(ClaimTypes.Email);
        public string GetFirstName() => GetCustomAttribute(ClaimTypes.GivenName);
        public string GetLastName() => GetCustomAttribute(ClaimTypes.Surname);
    }
}
