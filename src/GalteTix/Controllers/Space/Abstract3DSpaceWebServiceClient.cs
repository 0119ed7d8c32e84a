using GalteTix.Models;
using GalteTix.Models.DerivedOutput;
using GalteTix.Models.Lifecycle;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace GalteTix.Controllers.Space
{
    /// <summary>
    /// Abstract client class to interact with all 3D Space API.
    /// </summary>
    public abstract class Abstract3DSpaceWebServiceClient : AbstractWebServiceClient
    {
        #region Properties

        /// <summary>
        /// Current security context
        /// </summary>
        public string SecurityContext { get; set; }

        #endregion

        #region Privates fields

        /// <summary>
        /// CSRF token hold to save rest call
        /// </summary>
        private string csrfToken = null;

        /// <summary>
        /// Login ticket hold to save rest call
        /// </summary>
        private string loginTicket = null;

        #endregion

        #region Constructor

        /// <summary>
        /// securityContext may be empty. Then no SecurityContext header is sent and ticket requests
        /// ask for "preferred".
        /// </summary>
        protected Abstract3DSpaceWebServiceClient(PlatformConnectionInfo platformConnectionInfo, string securityContext) : base(
            platformConnectionInfo, PlatformService.Space)
        {
            SecurityContext = securityContext;
        }

        #endregion

        #region Over-defined Methods

        /// <summary>
        /// Before doing request ensure CSRF token is set
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        protected override bool BeforeExecutingRequest(RestRequest request)
        {
            // Add standard headers
            if (!base.BeforeExecutingRequest(request))
            {
                // Base headers come first. A base failure stops here, before any CSRF token is
                // fetched.
                return false;
            }

            // Add CSRF token
            if (request.Method == Method.PATCH || request.Method == Method.POST || request.Method == Method.DELETE ||
                request.Method == Method.PUT)
            {
                // Only state-changing verbs need the CSRF header, so GET requests never trigger a
                // token fetch. If no token can be obtained, false is returned.
                if (!AddCSRFTokenToRequest(request))
                {
                    return false;
                }
            }

            // Specify tenant
            request.AddQueryParameter("tenant", CurrentPlatformTenantName);

            // Use SecurityContext
            AddSecurityContext(request);

            return true;
        }

        /// <summary>
        /// After doing a rest request
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        protected override bool AfterExecutingRequest(RestRequest request, IRestResponse response)
        {
            if (!base.AfterExecutingRequest(request, response))
            {
                return false;
            }

            // A successful response may carry a refreshed token, so the cache is updated after
            // every request. A failed response leaves the cached token unchanged.
            ExtractCSRFTokenFromResponse(response);

            return true;
        }

        #endregion

        #region Web API methods

        /// <summary>
        /// Get 3DSpace session id
        /// </summary>
        /// <returns></returns>
        public string Get3DSpaceLoginTicket()
        {
            try
            {
                // The ticket is cached for the life of this client and is only reset when a fetch
                // fails.
                if (loginTicket != null)
                {
                    return loginTicket;
                }

                var restRequest = new RestRequest(GetApiUrl("/ticket/get"));
                // runasctx falls back to "preferred" when no security context is set.
                restRequest.AddQueryParameter("tenant", CurrentPlatformTenantName)
                    .AddQueryParameter("accept", "application/json")
                    .AddQueryParameter("runasctx", string.IsNullOrEmpty(SecurityContext) ? "preferred" : SecurityContext)
                    .AddQueryParameter("maxuse", "0");

                var restResponse = ExecuteRequestRaw(restRequest, "Get a login ticket on 3DSpace");

                // A failed request or an unparseable body ends in the catch, which returns null.
                var restJsonResponse = JObject.Parse(restResponse.Content);

                loginTicket = restJsonResponse?["ticket"]?.ToString();

                return loginTicket;
            }
            catch
            {
                loginTicket = null;
            }

            return loginTicket;
        }

        /// <summary>
        /// Get a CSRF token from 3DSpace
        /// </summary>
        /// <returns></returns>
        public string GetCSRFToken()
        {
            try
            {
                // The cached token is reused until a later extraction clears or replaces it.
                if (csrfToken != null)
                {
                    return csrfToken;
                }

                var restRequest = new RestRequest(GetApiUrl("/resources/v1/application/CSRF"));
                restRequest.AddQueryParameter("tenant", CurrentPlatformTenantName);
                // The token is stored as a side effect of ExtractCSRFTokenFromResponse. The method
                // returns the field, not the extraction result.
                var restResponse = HttpApiClient.Get(restRequest);
                LogQuery(restRequest, restResponse, "Get a CSRF token 3DSpace");
                ExtractCSRFTokenFromResponse(restResponse);
            }
            catch
            {
                csrfToken = null;
            }

            return csrfToken;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Call the GetCSRFToken and add the header from the content
        /// </summary>
        /// <param name="restRequest"></param>
        /// <returns></returns>
        protected bool AddCSRFTokenToRequest(RestRequest restRequest)
        {
            var token = GetCSRFToken();

            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            // This is the header name the 3DSpace write endpoints read the token from.
            restRequest.AddHeader("ENO_CSRF_TOKEN", token);
            return true;
        }

        /// <summary>
        /// Add the SecurityContext header to a request
        /// </summary>
        /// <param name="request"></param>
        protected void AddSecurityContext(RestRequest request)
        {
            if (!string.IsNullOrEmpty(SecurityContext))
            {
                request.AddHeader("SecurityContext", SecurityContext);
            }
        }

        /// <summary>
        /// Extract a CSRF Token from a rest response
        /// </summary>
        /// <param name="csrfResponse"></param>
        /// <returns></returns>
        protected bool ExtractCSRFTokenFromResponse(IRestResponse csrfResponse)
        {
            // A non-successful response returns early and keeps the previously cached token.
            if (!csrfResponse.IsSuccessful)
            {
                return false;
            }

            try
            {
                var jsonData = JObject.Parse(csrfResponse.Content);

                // Only an explicit "success": false rejects the body. A missing "success" key
                // yields null, which is not false, so parsing continues.
                if (jsonData?["success"]?.ToObject<bool>() == false)
                {
                    return false;
                }

                // A body without csrf.value sets the cache to null, so the next call fetches a
                // fresh token.
                csrfToken = jsonData?["csrf"]?["value"]?.ToString();

                return csrfToken != null;
            }
            catch
            {
                // An unparseable body clears the cache.
                csrfToken = null;
            }

            return false;
        }

        #endregion

    }
}
