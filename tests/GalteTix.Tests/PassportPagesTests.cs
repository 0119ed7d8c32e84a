using System.Web;
using GalteTix.Controllers;
using Xunit;

namespace GalteTix.Tests
{
    public class PassportPagesTests
    {
        [Fact]
        public void LoginAndLogoutPagesCarryTheEncodedServiceUrl()
        {
            // A trailing slash on the passport URL is dropped, and with no service there is no
            // query string.
            Assert.Equal("https://passport.example/login",
                PassportApiClient.GetLoginPageUrlForExternalAuthentication("https://passport.example/"));
            // The service URL is escaped in lower-case hex, as HttpUtility.UrlEncode gives.
            Assert.Equal("https://passport.example/login?service=https%3a%2f%2fapp.example%2fback%3fa%3d1",
                PassportApiClient.GetLoginPageUrlForExternalAuthentication("https://passport.example", "https://app.example/back?a=1"));
            Assert.Equal("https://passport.example/logout",
                PassportApiClient.GetLogoutPageUrlForExternalLogout("https://passport.example/"));
            Assert.Equal("https://passport.example/logout?service=https%3a%2f%2fapp.example%2f",
                PassportApiClient.GetLogoutPageUrlForExternalLogout("https://passport.example", "https://app.example/"));
            // An empty or null passport URL gives null rather than a malformed URL.
            Assert.Null(PassportApiClient.GetLoginPageUrlForExternalAuthentication(""));
            Assert.Null(PassportApiClient.GetLogoutPageUrlForExternalLogout(null));
        }

        [Fact]
        public void TicketAndTgtAreTakenFromTheRedirectRequest()
        {
            // The ticket is read from the query string and the TGT from the CASTGC cookie.
            var request = new HttpRequest("", "https://app.example/back?ticket=ST-42", "ticket=ST-42");
            request.Cookies.Add(new HttpCookie("CASTGC", "TGC-7"));

            Assert.Equal(("ST-42", "TGC-7"), PassportApiClient.ExtractAuthenticationInfoFromLoginRedirect(request));
        }
    }
}
