/*
 * Base class for REST clients of the platform services. Each subclass targets one PlatformService
 * and sends RestSharp requests through ExecuteRequest, ExecuteRequestRaw or DownloadFile, all of
 * which share one cookie-based client. Reading HttpApiClient runs InitAuthenticatedRestClient,
 * which logs in through Passport with a password, a CAS-TGT or an external CASTGC cookie, judges
 * success by a CASTGC cookie in the container, and rebuilds the client once its renewal time is
 * under five minutes away. Base URLs come from the connection info for Compass and from a Compass
 * lookup, cached per instance, for the other services. LogQuery writes each query it is given
 * without Set-Cookie or cookie values, and the login methods overwrite credentials before logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using GalteTix.Controllers.Internals;
using GalteTix.Models;
using GalteTix.Models.Compass;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;

namespace GalteTix.Controllers {
    public abstract class AbstractWebServiceClient
    {
        /// <summary>
        /// Services whose base URL GetUrlForService can resolve; ToPlatformServiceFromServiceId
        /// maps Compass service ids onto these values.
        /// </summary>
        public enum PlatformService
        {
            Passport,
            Space,
            Compass,
            Swym,
            Dashboard
        }

        /// <summary>
        /// Set as ErrorMessage when a failed response body is not a JSON object, so callers still
        /// get a non-empty message.
        /// </summary>
        private const string ErrorMessageNotFound = "Error message not found. Check the logs to find the error.";

        /// <summary>
        /// ExecuteRequest resets this to empty on each call. After a failure it holds the body's
        /// "message" field, null if the JSON has none, or ErrorMessageNotFound.
        /// </summary>
        public string ErrorMessage { get; protected set; }

        /// <summary>
        /// Connection and credential settings; which of its credentials are set decides the login
        /// method InitAuthenticatedRestClient uses.
        /// </summary>
        protected PlatformConnectionInfo currentPlatformConnectionInfo;
        /// <summary>
        /// The service this client talks to: the base of GetApiUrl and the "service" target sent
        /// during login.
        /// </summary>
        private readonly PlatformService currentService;
        /// <summary>
        /// Shared authenticated client with its own cookie container; null before the first login,
        /// and set back to null when a login fails or the session is due for renewal.
        /// </summary>
        private RestClient httpClient;
        /// <summary>
        /// UTC time after which the session counts as expired; MinValue makes the first use log in.
        /// </summary>
        private DateTime reAuthDate = DateTime.MinValue;
        /// <summary>
        /// Base URLs by service, filled once from the Compass response; null until then.
        /// </summary>
        private Dictionary<PlatformService, string> platformServicesUrl = null;


        /// <summary>
        /// Each read runs the expiry check and may log in again; yields null when login fails,
        /// which callers must handle.
        /// </summary>
        protected RestClient HttpApiClient => InitAuthenticatedRestClient() ? httpClient : null;
        protected string CurrentPlatformTenantName => currentPlatformConnectionInfo.PlatformTenant;

        protected AbstractWebServiceClient(PlatformConnectionInfo platformConnectionInfo, PlatformService currentService)
        {
            currentPlatformConnectionInfo = platformConnectionInfo;
            this.currentService = currentService;
        }

        /// <summary>
        /// Runs before any request; the default rejects only a null request, and a false result
        /// stops the request from being sent.
        /// </summary>
        protected virtual bool BeforeExecutingRequest(RestRequest request) => request != null;

        /// <summary>
        /// Runs after the query is logged; the default turns a null response into a null return
        /// from ExecuteRequestRaw.
        /// </summary>
        protected virtual bool AfterExecutingRequest(RestRequest request, IRestResponse response) => response != null;

        /// <summary>
        /// Returns the raw response, or null when a hook refuses or no authenticated client could
        /// be built. Once BeforeExecutingRequest passes, the query is logged even when no response
        /// came back.
        /// </summary>
        protected virtual IRestResponse ExecuteRequestRaw(RestRequest request, string logPurpose, bool authenticated = true, bool followRedirect = true)
        {
            if (!BeforeExecutingRequest(request))
                return null;

            IRestResponse response = null;

            if (authenticated)
            {
                // When login fails no request is sent, and the null response is logged and
                // returned as null by the default AfterExecutingRequest.
                if (HttpApiClient != null)
                {

                    // The redirect setting belongs to the shared client, so it is restored in
                    // finally to keep this call's choice out of later requests.
                    var previousValue = HttpApiClient.FollowRedirects;
                    try
                    {
                        HttpApiClient.FollowRedirects = followRedirect;
                        response = HttpApiClient.Execute(request);
                    }
                    finally
                    {
                        HttpApiClient.FollowRedirects = previousValue;
                    }
                }
            }
            else
            {
                // A fresh client with no cookie container, so no session cookie goes with this
                // request.
                var notAuthenticatedHttpClient = new RestClient() { FollowRedirects = followRedirect };
                response = notAuthenticatedHttpClient.Execute(request);
                logPurpose += "[Not Authenticated query]";
            }

            LogQuery(request, response, logPurpose);

            if (!AfterExecutingRequest(request, response))
                return null;

            return response;
        }

        /// <summary>
        /// Streams the response body straight to outputFilePath after creating its folder, and
        /// returns true only for a successful status. On any exception, including a failed status
        /// or a null HttpApiClient, it deletes the partial file and returns false.
        /// </summary>
        protected virtual bool DownloadFile(RestRequest request, string outputFilePath, string description)
        {
            if (!BeforeExecutingRequest(request))
                return false;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(outputFilePath));

                using (var writer = File.Create(outputFilePath))
                {
                    // RestSharp hands the body stream to this writer instead of buffering it, and
                    // the writer disposes that stream after copying.
                    request.ResponseWriter = responseStream =>
                    {
                        using (responseStream)
                            responseStream.CopyTo(writer);
                    };
                    // Both timeouts are set to int.MaxValue milliseconds, so long downloads are
                    // not cut off.
                    request.Timeout = int.MaxValue;
                    request.ReadWriteTimeout = int.MaxValue;
                    if (!HttpApiClient.Execute(request).IsSuccessful)
                        throw new WebException("Download failed: " + request.Resource);
                    // Logged without a response, since the body went to the file; only request
                    // details and cookies are written.
                    LogQuery(request, null, description);
                }
            }
            catch
            {
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deserializes a JSON body into T. Returns default(T) when there is no response, the
        /// status is not successful, the content type does not start with "application/json", or
        /// deserialization throws.
        /// </summary>
        protected virtual T ExecuteRequest<T>(RestRequest request, string description, bool requireAuthentication = true)
        {
            ErrorMessage = string.Empty;
            var response = ExecuteRequestRaw(request, description, requireAuthentication);
            if (response is null || !response.IsSuccessful || !response.ContentType.StartsWith("application/json"))
            {
                if (response != null)
                {
                    try
                    {
                        // Error bodies are read for a "message" field; a non-JSON body ends up in
                        // the catch below.
                        var json = JObject.Parse(response.Content);
                        ErrorMessage = json?["message"]?.ToString();
                    }
                    catch
                    {
                        ErrorMessage = ErrorMessageNotFound;
                    }
                }
                return default;
            }

            T responseContent;
            try
            {
                responseContent = JsonConvert.DeserializeObject<T>(response.Content);
            }
            catch (Exception ex)
            {
                // Deserialization errors are only logged; the caller gets default(T) while
                // ErrorMessage stays empty.
                ConnectorLogger.GetLogger().Error(ex, ex.Message);
                return default;
            }

            return responseContent;

        }

        protected string GetApiUrl(string apiPath)
            => GetUrlForService(currentService) + apiPath;

        /// <summary>
        /// Writes a short Info line with purpose, client hash and status, plus a Debug entry
        /// holding the full request, response and cookie details as indented JSON; response may be
        /// null.
        /// </summary>
        protected void LogQuery(RestRequest request, IRestResponse response, string requestPurpose)
        {
            JObject content = null;
            if (response != null)
            {
                try
                {
                    // JSON bodies are kept as objects; any other body is wrapped as {"response":
                    // body} so the log entry stays valid JSON.
                    content = JObject.Parse(response.Content);
                }
                catch
                {
                    content = JObject.FromObject(new { response = response.Content });
                }
            }

            // httpClientHashCode shows which shared client instance was in use, or null if none.
            // Cookies appear only by name, domain, path and expiry, and Set-Cookie header values
            // are replaced with "dropped".
            var logDetail = new
            {
                purpose = requestPurpose,
                httpClientHashCode = httpClient?.GetHashCode(),
                request = new
                {
                    request.Resource,
                    Parameters = request.Parameters.Select(parameter => new { parameter.Name, parameter.Value, Type = parameter.Type.ToString() }),
                    method = request.Method.ToString(),
                    uri = httpClient?.BuildUri(request)
                },
                response = new
                {
                    statusCode = response?.StatusCode,
                    content,
                    headers = response?.Headers?.Select(header => new
                    {
                        header.Name,
                        Value = string.Equals(header.Name, "Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "dropped" : header.Value
                    }),
                    uri = response?.ResponseUri,
                    error = response?.ErrorMessage,
                    Cookies = GetAllCookiesInClient(httpClient).ToDictionary(
                        entry => entry.Key,
                        entry => entry.Value.Cast<Cookie>().Select(cookie => new { cookie.Name, cookie.Domain, cookie.Path, cookie.Expires }))
                }
            };

            ConnectorLogger.GetLogger().Info($"purpose: {requestPurpose}\nhttpClientHashCode =  {httpClient?.GetHashCode()}\nresponsestatusCode = {response?.StatusCode}");
            ConnectorLogger.GetLogger().Debug($"purpose: {requestPurpose}\n{JsonConvert.SerializeObject(logDetail, Formatting.Indented)}");
        }

        /// <summary>
        /// Compass comes straight from the connection info; for other services the first call asks
        /// Compass for the first platform's service list and caches it. Returns null when that
        /// lookup yields no services (nothing is cached, so the next call asks again), and "" for a
        /// service missing from the list.
        /// </summary>
        public string GetUrlForService(PlatformService platformService)
        {
            if (PlatformService.Compass == platformService)
            {
                return currentPlatformConnectionInfo.CompassServiceUrl;
            }

            if (platformServicesUrl == null)
            {
                var compassApi = new CompassApiClient(currentPlatformConnectionInfo);
                var compassResponse = compassApi.GetPlatformServiceUrls();
                if (compassResponse == null || compassResponse.Platforms?[0]?.Services == null)
                    return null;

                platformServicesUrl = new Dictionary<PlatformService, string>();

                foreach (Service service in compassResponse.Platforms?[0]?.Services)
                {
                    PlatformService? tmpPlatformService = ToPlatformServiceFromServiceId(service.Id);
                    if (tmpPlatformService != null)
                    {
                        if (PlatformService.Passport == tmpPlatformService)
                        {
                            platformServicesUrl.Add((PlatformService)tmpPlatformService, System.Text.RegularExpressions.Regex.Replace(service.Url.ToString(), "/cas/?", ""));
                        }
                        else
                        {
                            // Trailing slashes are trimmed so paths starting with "/" can be
                            // appended; a second service with the same id makes Add throw.
                            platformServicesUrl.Add((PlatformService)tmpPlatformService, service.Url.ToString().TrimEnd('/'));
                        }
                    }
                }
            }
            return platformServicesUrl == null ? "" : platformServicesUrl.TryGetValue(platformService, out string url) ? url : "";
        }

        /// <summary>
        /// Unknown ids give null and are left out of the cache.
        /// </summary>
        private PlatformService? ToPlatformServiceFromServiceId(string serviceId)
        {
            return serviceId switch
            {
                "space" => PlatformService.Space,
                "3dpassport" => PlatformService.Passport,
                "swym" => PlatformService.Swym,
                "3dcompass" => PlatformService.Compass,
                "3ddashboard" => PlatformService.Dashboard,
                _ => null,
            };
        }

        /// <summary>
        /// Fetches the "lt" ticket that the password login posts back. Uses the httpClient field,
        /// since reading HttpApiClient here would rerun InitAuthenticatedRestClient mid-login.
        /// Returns "" on a failed status or a non-JSON body, and null when the body lacks "lt".
        /// </summary>
        private string GetLoginTicket()
        {
            var ticketRequest = new RestRequest(GetUrlForService(PlatformService.Passport) + "/login");
            ticketRequest.AddQueryParameter("action", "get_auth_params");
            ticketRequest.AddHeader("Accept", "application/json");
            var ticketResponse = httpClient.Execute(ticketRequest);
            LogQuery(ticketRequest, ticketResponse, "Get login ticket from Passport");
            if (!ticketResponse.IsSuccessful)
                return "";

            try
            {
                return JObject.Parse(ticketResponse.Content)?["lt"]?.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Keeps the current client until its renewal time is under five minutes away, else builds
        /// a new one and logs in. Credentials are tried in order: username plus password, then
        /// CasTGT, then CasTgcCookie; with none set, no login is made and the new client is kept.
        /// </summary>
        private bool InitAuthenticatedRestClient()
        {
            // E.g. with RememberMe off, a login at time t sets reAuthDate to t+100 min, so from
            // t+95 min the next use logs in again.
            if (reAuthDate < DateTime.UtcNow.AddMinutes(5))
            {
                httpClient = null;
            }
            if (httpClient != null)
                return true;

            httpClient = new RestClient() { CookieContainer = new CookieContainer() };
            var loginSucceeded = true;

            if (!string.IsNullOrEmpty(currentPlatformConnectionInfo.Username)
                && !string.IsNullOrEmpty(currentPlatformConnectionInfo.Password))
                loginSucceeded = InitAuthenticatedRestClientLoginPassword();
            else if (!string.IsNullOrEmpty(currentPlatformConnectionInfo.CasTGT))
                loginSucceeded = InitAuthenticatedRestClientWithTransientToken();
            else if (!string.IsNullOrEmpty(currentPlatformConnectionInfo.CasTgcCookie))
                loginSucceeded = InitAuthenticatedRestClientWithTokenFromExternalLogin();

            if (loginSucceeded == false)
            {
                httpClient = null;
                return false;
            }

            // Added only after a successful login, so the login requests go out without these
            // defaults.
            httpClient.AddDefaultHeader("Accept", "application/json");
            // Bodies this client serializes leave out null properties and carry no type names.
            httpClient.UseNewtonsoftJson(new JsonSerializerSettings()
            {
                ContractResolver = new DefaultContractResolver(),
                DefaultValueHandling = DefaultValueHandling.Include,
                TypeNameHandling = TypeNameHandling.None,
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
            });

            // Session lifetime: five days with RememberMe, otherwise 100 minutes.
            reAuthDate = currentPlatformConnectionInfo.RememberMe ? DateTime.UtcNow.AddDays(5) : DateTime.UtcNow.AddMinutes(100);

            return true;
        }

        /// <summary>
        /// Posts the login form to Passport /login with the target service URL. It succeeds only if
        /// a non-empty CASTGC cookie is then in the container, whatever the HTTP status.
        /// </summary>
        private bool InitAuthenticatedRestClientLoginPassword()
        {
            if (string.IsNullOrEmpty(currentPlatformConnectionInfo.Username))
                return false;

            string serviceUrl = GetUrlForService(currentService);

            if (currentService == PlatformService.Space || currentService == PlatformService.Swym)
            {
                serviceUrl += "?tenant=" + CurrentPlatformTenantName;
            }

            var authenticateRequest = new RestRequest(GetUrlForService(PlatformService.Passport) + "/login", Method.POST);
            authenticateRequest.AddQueryParameter("service", serviceUrl);
            authenticateRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded;charset=UTF-8");
            // Without a ticket the credentials are never sent.
            var ticket = GetLoginTicket();
            if (string.IsNullOrEmpty(ticket))
            {
                httpClient = null;
                return false;
            }
            authenticateRequest.AddParameter("username", currentPlatformConnectionInfo.Username, ParameterType.GetOrPost);
            authenticateRequest.AddParameter("password", currentPlatformConnectionInfo.Password, ParameterType.GetOrPost);
            authenticateRequest.AddParameter("lt", ticket, ParameterType.GetOrPost);
            authenticateRequest.AddParameter("rememberMe", currentPlatformConnectionInfo.RememberMe ? "yes" : "no", ParameterType.GetOrPost);
            var authenticationResponse = httpClient.Execute(authenticateRequest);
            // The credentials are replaced before logging because the request must not be logged as is
            authenticateRequest.AddOrUpdateParameter("username", "dropped", ParameterType.GetOrPost);
            authenticateRequest.AddOrUpdateParameter("password", "dropped", ParameterType.GetOrPost);
            LogQuery(authenticateRequest, authenticationResponse, $"Authentication to {currentService} service");

            if (!IsHttpClientContainsAuthenticationCookie(httpClient))
            {
                httpClient = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a GET to Passport /login with the tgt, tenant and service URL; success again means
        /// a non-empty CASTGC cookie.
        /// </summary>
        private bool InitAuthenticatedRestClientWithTransientToken()
        {
            if (string.IsNullOrEmpty(currentPlatformConnectionInfo.CasTGT))
                return false;

            string serviceUrl = GetUrlForService(currentService);
            if (currentService == PlatformService.Space || currentService == PlatformService.Swym)
            {
                serviceUrl += "?tenant=" + CurrentPlatformTenantName;
            }

            var authenticateRequest = new RestRequest(GetUrlForService(PlatformService.Passport) + "/login");
            authenticateRequest.AddQueryParameter("tgt", currentPlatformConnectionInfo.CasTGT)
                               .AddQueryParameter("tenant", CurrentPlatformTenantName)
                               .AddQueryParameter("service", serviceUrl);
            var authenticationResponse = httpClient.Execute(authenticateRequest);
            // The token is replaced before logging, as the credentials are in the password login.
            authenticateRequest.AddOrUpdateParameter("tgt", "dropped", ParameterType.QueryString);
            LogQuery(authenticateRequest, authenticationResponse, "Authentication with CAS-TGT to " + serviceUrl);

            if (!IsHttpClientContainsAuthenticationCookie(httpClient))
            {
                httpClient = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes no request: the given value is stored as the CASTGC cookie for the Passport host,
        /// so later requests carry it.
        /// </summary>
        private bool InitAuthenticatedRestClientWithTokenFromExternalLogin()
        {
            if (string.IsNullOrEmpty(currentPlatformConnectionInfo.CasTgcCookie))
                return false;

            httpClient.CookieContainer.Add(new Cookie("CASTGC", currentPlatformConnectionInfo.CasTgcCookie, "/", new Uri(GetUrlForService(PlatformService.Passport)).Host));

            return true;
        }
        
        private Dictionary<string, CookieCollection> GetAllCookiesInClient(RestClient httpClient)
        {
            var ret = new Dictionary<string, CookieCollection>();

            if (httpClient == null)
                return ret;

            var domainTable = (System.Collections.Hashtable)httpClient.CookieContainer.GetType().InvokeMember("m_domainTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Instance, null, httpClient.CookieContainer, new object[] { });

            foreach (string domainKey in domainTable.Keys)
            {
                var domain = domainKey;

                if (domain[0] == '.')
                    domain = domain.Substring(1);

                var pathList = (System.Collections.SortedList)domainTable[domainKey].GetType().InvokeMember("m_list", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Instance, null, domainTable[domainKey], new object[] { });

                foreach (var path in pathList.Keys)
                {
                    var url = "https://" + domain + path;

                    // Keys "h.net" and ".h.net" give the same URL, so their cookies are merged
                    // under it.
                    if (ret.ContainsKey(url))
                    {
                        ret.TryGetValue(url, out var existingCookies);
                        existingCookies.Add(httpClient.CookieContainer.GetCookies(new Uri(url)));

                        ret[url] = existingCookies;
                    }
                    else
                    {
                        ret.Add(url, httpClient.CookieContainer.GetCookies(new Uri(url)));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// True when any cookie in the container is named CASTGC with a non-empty value; each login
        /// method that sends a request uses this as its success test.
        /// </summary>
        private bool IsHttpClientContainsAuthenticationCookie(RestClient httpClient)
        {
            foreach (KeyValuePair<string, System.Net.CookieCollection> cookies in GetAllCookiesInClient(httpClient))
            {
                foreach (Cookie cookie in cookies.Value)
                {
                    if (cookie.Name == "CASTGC" && !string.IsNullOrEmpty(cookie.Value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
