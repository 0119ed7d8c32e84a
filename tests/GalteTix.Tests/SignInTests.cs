using System;
using System.IO;
using System.Net;
using System.Text;
using GalteTix.Controllers;
using GalteTix.Models;
using Xunit;
using static GalteTix.Controllers.AbstractWebServiceClient;

namespace GalteTix.Tests
{
    /// <summary>
    /// This class has no temporary folder and builds its own clients from the shared fixture.
    /// </summary>
    [Collection("platform")]
    public class SignInTests
    {
        private readonly PlatformFixture fixture;

        public SignInTests(PlatformFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Signs in through the login form, as a browser would, without following the redirect.
        /// </summary>
        private HttpWebResponse PostLoginForm(string service)
        {
            var passportUrl = fixture.Platform.BaseUrl;
            var cookies = new CookieContainer();
            // get_auth_params answers with JSON whose "lt" value the login form must send back.
            var ticketRequest = (HttpWebRequest)WebRequest.Create(passportUrl + "/login?action=get_auth_params");
            string lt;
            using (var response = ticketRequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                lt = Newtonsoft.Json.Linq.JObject.Parse(reader.ReadToEnd())["lt"].ToString();
            }
            var login = (HttpWebRequest)WebRequest.Create(PassportApiClient.GetLoginPageUrlForExternalAuthentication(passportUrl, service));
            login.Method = "POST";
            login.CookieContainer = cookies;
            // Without following the redirect, the response's ticket and CASTGC cookie remain
            // readable.
            login.AllowAutoRedirect = false;
            login.ContentType = "application/x-www-form-urlencoded";
            // The values are not URL-encoded, so logins, passwords and lt must hold no & or =.
            var form = Encoding.UTF8.GetBytes($"username={fixture.User.Login}&password={fixture.User.Password}&lt={lt}&rememberMe=no");
            using (var stream = login.GetRequestStream())
            {
                stream.Write(form, 0, form.Length);
            }
            // GetResponse throws WebException on an error status, so a refused login fails the
            // test here.
            return (HttpWebResponse)login.GetResponse();
        }

        [Fact]
        public void PasswordSignInGivesATransientToken()
        {
            Assert.StartsWith("TT-", fixture.Passport().GetTransientToken()?.AccessToken);
        }

        [Fact]
        public void WrongPasswordGivesNoClientAndNoResult()
        {
            // With a wrong password there is no token and no client, and the service ticket is an
            // empty string rather than null.
            var passport = new PassportApiClient(fixture.Connection(password: "wrong"));

            Assert.Null(passport.GetTransientToken());
            Assert.Null(passport.GetEngineeringApiClient(fixture.SecurityContext));
            Assert.Equal("", passport.GetServiceTicketNotDefinedService("http://127.0.0.1/app"));
        }

        [Fact]
        public void TransientTokensAreGivenForDefinedAndUndefinedServices()
        {
            var passport = fixture.Passport();

            Assert.StartsWith("TT-", passport.GetTransientToken(PlatformService.Space, "/resources")?.AccessToken);
            Assert.StartsWith("TT-", passport.GetTransientTokenNotDefinedService("http://127.0.0.1/app")?.AccessToken);
        }

        [Fact]
        public void EachServiceClientIsHandedOutSignedIn()
        {
            var passport = fixture.Passport();

            // Each prefix shows which service issued the token, so a client signed in to the wrong
            // service fails.
            Assert.StartsWith("TT-", passport.GetPassportApiCLient().GetTransientToken().AccessToken);
            Assert.StartsWith("CSRF-", passport.GetCompassApiClient().GetCSRF());
            Assert.StartsWith("SWYM-", passport.GetSwymUserApiClient().GetCSRFToken());
            Assert.NotEmpty(passport.GetPeopleAndOrganizationApiClient().GetCSRFToken());
            Assert.NotEmpty(passport.GetEngineeringApiClient(fixture.SecurityContext).GetCSRFToken());
            Assert.NotEmpty(passport.GetCADDesignIntegrationApiClient(fixture.SecurityContext).GetCSRFToken());
            Assert.NotEmpty(passport.GetDerivedOutputWebServiceClient(fixture.SecurityContext).GetCSRFToken());
            Assert.NotEmpty(passport.GetDocumentApiClient(fixture.SecurityContext).GetCSRFToken());
            Assert.NotEmpty(passport.GetLifecycleApiClient(fixture.SecurityContext).GetCSRFToken());
        }

        [Fact]
        public void TicketAndTgtAreTakenFromALoginRedirectAndTheTgtSignsIn()
        {
            string tgt;
            // The form sign-in for 3dspace is only needed for the TGT it yields.
            using (var response = PostLoginForm(fixture.Platform.BaseUrl + "/3dspace"))
            {
                tgt = PassportApiClient.ExtractAuthenticationInfoFromLoginRedirect(response).Item2;
            }
            // A second login, for another service, that carries only the TGT cookie and no
            // credentials.
            var request = (HttpWebRequest)WebRequest.Create(fixture.Platform.BaseUrl + "/login?service=" + Uri.EscapeDataString(fixture.Platform.BaseUrl + "/3dswym"));
            request.CookieContainer = new CookieContainer();
            // The container sends the cookie only if the BaseUrl host is 127.0.0.1.
            request.CookieContainer.Add(new Cookie("CASTGC", tgt, "/", "127.0.0.1"));
            string ticket;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                ticket = PassportApiClient.ExtractAuthenticationInfoFromLoginRedirect(response).Item1;
            }

            Assert.StartsWith("TGC-", tgt);
            Assert.StartsWith("ST-", ticket);
            // The TGT alone, with no username or password, is enough to sign in.
            var external = new PlatformConnectionInfo { PlatformTenant = PlatformFixture.Tenant, CompassServiceUrl = fixture.Platform.CompassUrl, CasTgcCookie = tgt };
            Assert.StartsWith("TT-", new PassportApiClient(external).GetTransientToken()?.AccessToken);
        }

        [Fact]
        public void ServiceTicketValidatesOnceForItsService()
        {
            var service = "http://127.0.0.1/app";
            var passportUrl = fixture.Platform.BaseUrl;
            var ticket = fixture.Passport().GetServiceTicketNotDefinedService(service);

            Assert.StartsWith("ST-", ticket);
            Assert.Equal(fixture.User.Login, PassportApiClient.ValidateServiceTicket(passportUrl, ticket, service).AuthenticationSuccess.User);
            // A ticket validates only once. The second attempt fails with INVALID_TICKET.
            var again = PassportApiClient.ValidateServiceTicket(passportUrl, ticket, service);
            Assert.Null(again.AuthenticationSuccess);
            Assert.Equal("INVALID_TICKET", again.AuthenticationFailure.Code);
            Assert.Contains("not recognized", again.AuthenticationFailure.Message);
            // A forged ticket gives the same failure code.
            Assert.Equal("INVALID_TICKET", PassportApiClient.ValidateServiceTicket(passportUrl, "ST-forged", service).AuthenticationFailure.Code);
        }
    }
}
