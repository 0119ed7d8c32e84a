using GalteTix.Controllers.Space;
using GalteTix.Controllers.Swym;
using GalteTix.Models;
using GalteTix.Models.Passport;
using RestSharp;
using RestSharp.Serializers;
using System;
using System.Linq;
using System.Net;
using System.Web;

namespace GalteTix.Controllers
{
    /// <summary>
    /// Handles construction of other controllers (apiclients) that has been authenticated for a service.
    /// Also, handles providing information for login/logout process.
    /// </summary>
    public class PassportApiClient : AbstractWebServiceClient
    {
        /// <summary>
        /// Every request from this client targets the Passport service; the other service clients
        /// are built from transient tokens issued here.
        /// </summary>
        public PassportApiClient(PlatformConnectionInfo platformConnectionInfo) : base(platformConnectionInfo, PlatformService.Passport) { }


        /// <summary>
        /// Get a compassClient authenticated for current app.
        /// </summary>
        public CompassApiClient GetCompassApiClient()
        {
            // Each getter asks Passport for a fresh transient token and returns null when none is
            // issued, so callers must check for null.
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Compass);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            return new CompassApiClient(platformConnectionInfo);
        }
        /// <summary>
        /// Get a passportController for the logged passport.
        /// This is useful in some situation where you would want to request a service ticket or a transient token for an application.
        /// </summary>
        public PassportApiClient GetPassportApiCLient()
        {
            // The returned client authenticates with the transient token as its TGT instead of a
            // username and password.
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Passport);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            return new PassportApiClient(platformConnectionInfo);
        }

        /// <summary>
        /// Get a cadIntegrationClient authenticated for current app.
        /// </summary>
        public CADDesignIntegrationApiClient GetCADDesignIntegrationApiClient(string securityContext = "")
        {
            // This client and the Space clients below share one pattern: no token gives null, and
            // an empty or null security context falls back to the user environment variable.
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            // If the environment variable is also unset, the client is created with an empty
            // security context.
            if (string.IsNullOrEmpty(securityContext))
            {
                securityContext = GetSecurityContextFromEnvironment();
            }

            return new CADDesignIntegrationApiClient(platformConnectionInfo, securityContext);
        }
        /// <summary>
        /// Get a derivedOutputClient authenticated for current app.
        /// </summary>
        public DerivedOutputWebServiceClient GetDerivedOutputWebServiceClient(string securityContext = "")
        {
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(securityContext))
            {
                securityContext = GetSecurityContextFromEnvironment();
            }

            return new DerivedOutputWebServiceClient(platformConnectionInfo, securityContext);
        }
        /// <summary>
        /// Get a documentApiClient authenticated for current app.
        /// </summary>
        public DocumentApiClient GetDocumentApiClient(string securityContext)
        {
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(securityContext))
            {
                securityContext = GetSecurityContextFromEnvironment();
            }

            return new DocumentApiClient(platformConnectionInfo, securityContext);
        }
        /// <summary>
        /// Get a engineeringApiClient authenticated for current app.
        /// </summary>
        public EngineeringApiClient GetEngineeringApiClient(string securityContext)
        {
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(securityContext))
            {
                securityContext = GetSecurityContextFromEnvironment();
            }

            return new EngineeringApiClient(platformConnectionInfo, securityContext);
        }
        /// <summary>
        /// Get a lifecycleApiClient authenticated for current app.
        /// </summary>
        public LifecycleApiClient GetLifecycleApiClient(string securityContext)
        {
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(securityContext))
            {
                securityContext = GetSecurityContextFromEnvironment();
            }

            return new LifecycleApiClient(platformConnectionInfo, securityContext);
        }
        /// <summary>
        /// Get a peopleAndOrganisationApiClient authenticated for current app.
        /// </summary>
        public PeopleAndOrganizationApiClient GetPeopleAndOrganizationApiClient()
        {
            // Unlike the other Space clients, this one takes no security context.
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Space);
            if (platformConnectionInfo == null)
            {
                return null;
            }

            return new PeopleAndOrganizationApiClient(platformConnectionInfo);
        }

        /// <summary>
        /// Get a swymApiClient authenticated for current app.
        /// </summary>
        public SwymUserApiClient GetSwymUserApiClient()
        {
            var platformConnectionInfo = GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService.Swym);
            if (platformConnectionInfo == null)
            {
                return null;
            }
            return new SwymUserApiClient(platformConnectionInfo);
        }
        #region Passport specific

        /// <summary>
        /// Get login page URL given a passport base URL.
        /// </summary>
        /// <param name="passportUrlBase">Passport URL. You may get one with something like: GetUrlForService(PlatformService.Passport), ATM.</param>
        /// <param name="serviceRedirectUrl">Service validation redirect URL, the Passport UI will redirect to this URL after having validate account.</param>
        /// <returns></returns>
        public static string GetLoginPageUrlForExternalAuthentication(string passportUrlBase, string serviceRedirectUrl = "")
        {
            // A null or empty base gives null rather than a relative "/login".
            if (string.IsNullOrEmpty(passportUrlBase))
            {
                return null;
            }
            else if (string.IsNullOrEmpty(serviceRedirectUrl))
            {
                return $"{passportUrlBase.TrimEnd('/')}/login";
            }
            else
            {
                return $"{passportUrlBase.TrimEnd('/')}/login?service={HttpUtility.UrlEncode(serviceRedirectUrl)}";
            }
        }
        /// <summary>
        /// Get logout page URL given a passport base URL.
        /// </summary>
        /// <param name="passportUrlBase">Passport URL. You may get one with something like: GetUrlForService(PlatformService.Passport), ATM.</param>
        /// <param name="serviceRedirectUrl">Service logout redirect URL, passport UI will redirect to this URL after having logout you.</param>
        /// <returns></returns>
        public static string GetLogoutPageUrlForExternalLogout(string passportUrlBase, string serviceRedirectUrl = "")
        {
            // Same rules as the login URL: a null or empty base gives null, and a trailing slash
            // is trimmed.
            if (string.IsNullOrEmpty(passportUrlBase))
            {
                return null;
            }
            else if (string.IsNullOrEmpty(serviceRedirectUrl))
            {
                return $"{passportUrlBase.TrimEnd('/')}/logout";
            }
            else
            {
                return $"{passportUrlBase.TrimEnd('/')}/logout?service={HttpUtility.UrlEncode(serviceRedirectUrl)}";
            }
        }

        /// <summary>
        /// Extract service ticket and TGT token from login redirect response.
        /// You will get informations after a redirect to the login service that will prove user has been properly authenticated and can continue using service.
        /// **WARN**
        /// You need to get your response AFTER following redirects.
        /// To do so, ensure you are getting your response after having followed redirects with C# you may for example use:
        /// HttpWebResponse httpResponse = HttpClient.GetAsync(request).Result.RequestMessage.GetLastResponse()
        /// </summary>
        /// <returns>tuple (serviceTicket, TGT)</returns>
        public static (string, string) ExtractAuthenticationInfoFromLoginRedirect(HttpWebResponse response)
        {
            // Only 200 and 302 count as a completed login. Any other status gives two empty
            // strings, while a missing ticket or cookie below gives null.
            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Found) // redirect to login not detected?
            {
                return ("", "");
            }
            // The ticket is read from the final URL after redirects, which is why the response
            // must come after following them.
            var serviceTicket = System.Web.HttpUtility.ParseQueryString(response.ResponseUri.Query)?["ticket"];
            // The TGT is the CAS CASTGC cookie; it is null when the cookie is absent.
            var TGT = response.Cookies?["CASTGC"]?.Value;
            return (serviceTicket, TGT);
        }

        /// <summary>
        /// Extract service ticket and TGT token from login redirect response using a System.Web HttpRequest.
        /// You will get informations after a redirect to the login service that will prove user has been properly authenticated and can continue using service.
        /// </summary>
        /// <param name="request">Request that the server is handling</param>
        /// <returns>Tuple including serviceTicket and TGT token</returns>
        public static (string, string) ExtractAuthenticationInfoFromLoginRedirect(HttpRequest request)
        {
            // There is no status check here; each value is null when the query argument or cookie
            // is absent.
            var serviceTicket = request.QueryString["ticket"];
            var TGT = request.Cookies?["CASTGC"]?.Value;
            return (serviceTicket, TGT);
        }

        /// <summary>
        /// Validate service ticket.
        /// </summary>
        /// <param name="passportUrlBase">Passport URL. You may get one with something like: GetUrlForService(PlatformService.Passport), ATM.</param>
        /// <param name="serviceTicket">Service ticket. You may get one from: GetServiceTicket.</param>
        /// <param name="serviceRedirectUrl">Redirect URL passed to passport authentication, if any.</param>
        /// <returns>Validation response, null when the request failed</returns>
        public static ServiceTicketValidationResponse ValidateServiceTicket(string passportUrlBase, string serviceTicket, string serviceRedirectUrl)
        {
            // CAS validation compares this service URL with the one the ticket was issued for, so
            // pass the same value given to the login URL.
            var request = new RestRequest("/serviceValidate");
            request.AddQueryParameter("service", serviceRedirectUrl)
                .AddQueryParameter("ticket", serviceTicket);
            request.XmlSerializer = new DotNetXmlSerializer();
            var response = new RestClient(passportUrlBase).Get<ServiceTicketValidationResponse>(request);
            // Any failed request gives null, so the cause of the failure is not exposed to the
            // caller.
            return response.IsSuccessful ? response.Data : null;
        }

        /// <summary>
        /// Get a transient token given a service.
        /// </summary>
        /// <param name="service">Service to use.
        /// If service is set to null, it means you want to use the current platform and application URLs
        /// and serviceUrlParameter should be set like '/some-service-url-end'.
        /// If not null, the service corresponding URL will be extracted automatically
        /// and serviceUrlParameter should be set like '/service-url-start/req/ap/p/end' or 'ticket=SOME_EXISTING_TICKET'.
        /// </param>
        /// <param name="serviceUrlParameter">If service given, you may want to precise some argument used for controlling further redirect location.
        /// May be all the relative part of a URL, or a query argument or some URL with some query arguments like used in service ticket validation at /accessCheck path.
        /// --- Examples
        /// This one is for loging into Compass for user to access user panel: '?/req/ap/p/compass'
        /// This one is for revalidating a service ticket (to give it a chance to work again): '/accessCheck?service=https://foo.example.com/service1/force&ticket=ST-123456-a80343h8hgn98h4vn093wlkl'
        /// </param>
        public GetTransientTokenResponse GetTransientToken(PlatformService? service = null, string serviceUrlParameter = "")
        {
            // The platform argument is always sent; without a service, no service argument is
            // added.
            var request = new RestRequest(GetApiUrl("/api/authenticated/cas/transient"));
            request.AddQueryParameter("platform", CurrentPlatformTenantName);

            if (service != null)
            {
                var serviceUrl = GetUrlForService(service.Value);
                if (string.IsNullOrEmpty(serviceUrl))
                {
                    // An unknown service URL gives null before any request is made.
                    return null;
                }

                if (serviceUrlParameter.StartsWith("/")) // Make it unambigous that relative URL part is intended
                {
                    request.AddQueryParameter("service", serviceUrl + serviceUrlParameter);
                }
                else // define some query argument part
                {
                    // Otherwise the parameter replaces the service URL's query. "?ticket=X"
                    // becomes "ticket=X", and the leading "?" is trimmed so the builder does not
                    // double it.
                    var serviceUrlBuilder = new UriBuilder(serviceUrl);
                    serviceUrlBuilder.Query = serviceUrlParameter.TrimStart('?');
                    request.AddQueryParameter("service", serviceUrlBuilder.ToString());
                }
            }

            return ExecuteRequest<GetTransientTokenResponse>(request, string.Format("Get transient token for service: {0}", service));
        }
        /// <summary>
        /// Get a transient token given a service compared to the GetTransientToken function not precising any service.
        /// </summary>
        /// <param name="serviceUrl">The full service URL, eg: 'https://passport.example/accessCheck?service=https://foo.example.com/service1/accessCheckWithForce&ticket=ST-123456-a80343h8hgn98h4vn093wlkl&force=true'</param>
        public GetTransientTokenResponse GetTransientTokenNotDefinedService(string serviceUrl = "")
        {
            // An empty serviceUrl sends no service argument at all.
            var request = new RestRequest(GetApiUrl("/api/authenticated/cas/transient"));
            request.AddQueryParameter("platform", CurrentPlatformTenantName);
            if (!string.IsNullOrEmpty(serviceUrl))
            {
                request.AddQueryParameter("service", serviceUrl);
            }

            return ExecuteRequest<GetTransientTokenResponse>(request, "Get transient token for URL: " + serviceUrl);
        }

        /// <summary>
        /// Get a service ticket for a service the client doesn't know.
        /// For example, for logout a passport app browser user session, you need one to create a logout request.
        /// </summary>
        /// <param name="serviceUrl">URL of service to access.</param>
        public string GetServiceTicketNotDefinedService(string serviceUrl)
        {
            var request = new RestRequest(GetApiUrl("/login"), Method.GET);
            request.AddQueryParameter("service", serviceUrl);
            var response = ExecuteRequestRaw(request, "Get service ticket for undefined service", true, false);
            // The ticket only exists in the redirect's Location header, so any status other than
            // 302, or a null response, gives "".
            if (response?.StatusCode != HttpStatusCode.Found) // should normally not respond with HTTP OK 200
            {
                return "";
            }
            // The header name is matched without regard to case, because servers may send
            // "Location" or "location".
            var redirectUrl = response.Headers.FirstOrDefault(header => header.Name.ToLower() == "location")?.Value as string;
            if (string.IsNullOrEmpty(redirectUrl))
            {
                return "";
            }
            // Every failure gives "" rather than null.
            return System.Web.HttpUtility.ParseQueryString(new Uri(redirectUrl).Query)?["ticket"] ?? "";
        }
        #endregion
        /// <summary>
        /// Get If possible platformConnectionInfo for the current class setup but with some service token and removing current called session information
        /// to not have them propagated preventing correct queries.
        /// </summary>
        private PlatformConnectionInfo GetPlatformConnectionInfoWithValidAuthenticationToService(PlatformService service)
        {
            // The transient token becomes the TGT for the target service. A null or empty access
            // token means no authenticated client can be built.
            var token = GetTransientToken(service);
            if (token == null || string.IsNullOrEmpty(token?.AccessToken))
            {
                return null;
            }
            // Credentials are cleared on this new instance so the derived client authenticates
            // only through the token.
            var platformConnectionInfo = new PlatformConnectionInfo(currentPlatformConnectionInfo);
            // Empty sensible information, not to be there, eg. keep the information credential could be a problem. 
            platformConnectionInfo.Username = "";
            platformConnectionInfo.Password = "";
            // Use token as TGT
            // You have to know you are logged, first login with passport has to be done manually.
            platformConnectionInfo.CasTGT = token.AccessToken;
            return platformConnectionInfo;
        }

        /// <summary>
        /// Only the user-scope variable is read. An unset variable gives "".
        /// </summary>
        private string GetSecurityContextFromEnvironment() => System.Environment.GetEnvironmentVariable("SWXDesktopLauncherMySecurityContext", System.EnvironmentVariableTarget.User) ?? "";
    }
}
