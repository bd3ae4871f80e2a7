/*
 * Runs the app in memory through WebApplicationFactory and checks the SAML flow from outside. The
 * index page must link to login, login must redirect to the identity provider with a deflated
 * AuthnRequest, and the assertion consumer endpoint must sign a user in only for an unexpired
 * reply signed with the certificate's key. The last test writes a fresh self-signed certificate to
 * a fixed path before posting replies signed with that key.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

public class SamlTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Redirects are not followed, so tests can read the Location header of each redirect.
    /// </summary>
    private readonly HttpClient client = factory.CreateClient(new() { AllowAutoRedirect = false });

    [Fact]
    public async Task IndexLinksToLogin() =>
        Assert.Contains("href=\"/api/auth/saml/login\"", await client.GetStringAsync("/api/auth/saml"));

    [Fact]
    public async Task LoginRedirectsWithAuthnRequest()
    {
        // Index 0 is the endpoint and index 1 is the escaped base64 of the deflated request.
        var location = (await client.GetAsync("/api/auth/saml/login")).Headers.Location!.ToString().Split("?SAMLRequest=");
        Assert.Equal("https://login.microsoftonline.com/YOUR_TENANT_ID/saml2", location[0]);
        // Reverses the stub's encoding: unescape, base64-decode, then raw deflate, which has no
        // zlib header.
        var deflated = new MemoryStream(Convert.FromBase64String(Uri.UnescapeDataString(location[1])));
        Assert.Contains("AssertionConsumerServiceURL=\"https://portal.example/api/auth/saml/acs\"",
            new StreamReader(new DeflateStream(deflated, CompressionMode.Decompress)).ReadToEnd());
    }

    [Fact]
    public async Task AcsSignsInOnlyValidReplies()
    {
        var key = RSA.Create(2048);
        Directory.CreateDirectory("/var/cert");
        File.WriteAllBytes("/var/cert/telrivia_peldanor.cer", new CertificateRequest("CN=idp", key, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).RawData);
        // A positive minutes value sets NotOnOrAfter in the future, and a negative one such as -5
        // gives a reply that is already expired.
        string Reply(int minutes)
        {
            var xml = new XmlDocument { PreserveWhitespace = true };
            xml.LoadXml($"<Response xmlns=\"urn:oasis:names:tc:SAML:2.0:protocol\"><Assertion xmlns=\"urn:oasis:names:tc:SAML:2.0:assertion\"><Subject><NameID>ann</NameID></Subject><Conditions NotOnOrAfter=\"{DateTime.UtcNow.AddMinutes(minutes):o}\"/><Attribute Name=\"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\"><AttributeValue>ann@idp</AttributeValue></Attribute></Assertion></Response>");
            var signedXml = new SignedXml(xml) { SigningKey = key };
            // The empty URI signs the whole document, and the enveloped transform leaves the
            // appended Signature element out of the digest.
            var reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            xml.DocumentElement!.AppendChild(signedXml.GetXml());
            return xml.OuterXml;
        }
        // With no arguments, this posts an empty form that has no SAMLResponse field.
        Task<HttpResponseMessage> Post(params string[] reply) => client.PostAsync("/api/auth/saml/acs", new FormUrlEncodedContent(
            reply.Select(r => KeyValuePair.Create("SAMLResponse", Convert.ToBase64String(Encoding.UTF8.GetBytes(r))))));

        var valid = Reply(5);
        var answer = await Post(valid);
        Assert.Equal("/home", answer.Headers.Location?.ToString());
        // ASP.NET Core names the cookie ".AspNetCore." followed by the scheme name.
        Assert.StartsWith(".AspNetCore.PeldanorCookieAuthenticationScheme=", answer.Headers.GetValues("Set-Cookie").Single());
        // Three failures are checked: a NameID changed after signing breaks the digest, a reply
        // expired five minutes ago, and a post with no reply.
        foreach (var rejected in new[] { Post(valid.Replace(">ann<", ">eve<")), Post(Reply(-5)), Post() })
            Assert.Equal("Unauthorized", await (await rejected).Content.ReadAsStringAsync());
    }
}
