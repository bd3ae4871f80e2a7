/*
 * Runs a SAML single sign-on round trip that ends in a cookie sign-in. The login action builds an
 * authentication request and redirects the browser to the identity provider, which posts its
 * response back to the acs action. That action reads the provider's certificate from disk and
 * checks the posted response with it. If the response is valid, it signs in an identity built from
 * the name ID and email and redirects home. Otherwise it returns an "Unauthorized" text body.
 */
using System;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Saml;

namespace asp_dotnet_core_web_test.Controllers
{
    [Route("api/auth/saml")]
    public class SamlController : Controller
    {
        private readonly ILogger<SamlController> logger;

        public SamlController(ILogger<SamlController> logger)
        {
            this.logger = logger;
        }

        public IActionResult Index()
        {
            return View();
        }

        [AllowAnonymous]
        [HttpGet("login")]
        public IActionResult SamlLogin()
        {
            string idpUrl = "https://login.microsoftonline.com/YOUR_TENANT_ID/saml2";

            // The second argument is the assertion consumer address, which must match the acs
            // route below so the provider posts back here.
            var request = new Saml.AuthRequest("https://portal.example", "https://portal.example/api/auth/saml/acs");
            return Redirect(request.GetRedirectUrl(idpUrl, null));
        }

        [AllowAnonymous]
        [HttpPost("acs")]
        public async Task<IActionResult> SamlAcs()
        {
            try
            {
                using var cert = new X509Certificate2("/var/cert/telrivia_peldanor.cer");
                var certRawData = cert.GetRawCertData();
                // The response parser takes the certificate as base64 of its raw bytes rather than
                // as a certificate object.
                var certString = Convert.ToBase64String(certRawData);
                logger.LogInformation(certString);
                var response = new Saml.Response(certString, Request.Form["SAMLResponse"]);

                if (response.IsValid())
                {
                    var NameID = response.GetNameID();
                    logger.LogInformation(NameID);
                    var Email = response.GetEmail();
                    logger.LogInformation(Email);
                    var FirstName = response.GetFirstName();
                    logger.LogInformation(FirstName);
                    var LastName = response.GetLastName();
                    logger.LogInformation(LastName);
                    var NameIdentifier = response.GetCustomAttribute("nameidentifier");
                    logger.LogInformation(NameIdentifier);
                    var EmailAddress = response.GetCustomAttribute("emailaddress");
                    logger.LogInformation(EmailAddress);

                    // Signin the identity      
                    
                    ClaimsIdentity identity = new ClaimsIdentity("PeldanorCookieAuthenticationScheme");
                    // A ClaimsIdentity built with only a scheme name reads its name from
                    // ClaimTypes.Name, so User.Identity.Name will hold the name ID.
                    identity.AddClaim(new Claim(ClaimTypes.Name, NameID));
                    identity.AddClaim(new Claim(ClaimTypes.Email, Email));

                    // The scheme name must match the ClaimsIdentity above; if no handler is
                    // registered under it, SignInAsync throws into the catch.
                    await HttpContext.SignInAsync("PeldanorCookieAuthenticationScheme", new ClaimsPrincipal(identity));
                    return Redirect("/home");
                }
            }
            catch (Exception ex) 
            {
                logger.LogInformation(ex.Message);
                
                return Content("Unauthorized"); 
            }

            // Reached only when IsValid is false; like the catch, it returns a default 200 text
            // result, not an error status.
            return Content("Unauthorized");            
        }
    }
}
