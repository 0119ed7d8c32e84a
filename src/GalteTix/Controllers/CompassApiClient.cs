using GalteTix.Models;
using GalteTix.Models.Compass;
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Security.Cryptography;
using System.Linq;
using System.Text;

namespace GalteTix.Controllers
{

    public class CompassApiClient : AbstractWebServiceClient
    {

        internal CompassApiClient(PlatformConnectionInfo platformConnectionInfo) : base(platformConnectionInfo, PlatformService.Compass)
        {
        }

        /// <summary>
        /// GetPlatformServiceUrls
        /// Computes a hash based on a loosely private secret (did you really think there could be a private secret compared to public sources being package en released with npm or similar?)
        /// and current logged in platform name to get the list of service URLs for the given platform.
        /// </summary>
        public GetPlatformServiceUrlsReponse GetPlatformServiceUrls()
        {
            var request = new RestRequest(GetApiUrl("/resources/AppsMngt/api/v1/public/services/platform"));
            request.AddQueryParameter("platform", CurrentPlatformTenantName);

            // Hash based on current logged in platform
            var headerSecret = string.Concat(new SHA1Managed().ComputeHash(
                    Encoding.UTF8.GetBytes("<COMPASS_HASH_SECRET>" + CurrentPlatformTenantName))
                .Select(b => b.ToString("x2")));
            request.AddHeader("X-3DCOMPASS", headerSecret);

            return ExecuteRequest<GetPlatformServiceUrlsReponse>(request, "Get the platform URL services", requireAuthentication: false);
        }

        /// <summary>
        /// Get the data related to the authenticated user (Pull).
        /// You may be able to call this information on services of applications collaboration.
        /// </summary>
        /// <param name="platformTenantFilter">If set, information will be retrieved only for the given platform. Otherwise, you may net a list.</param>
        public GetUserPlatformDataResponse GetUserPlatformData(string platformTenantFilter = "", bool includeRoles = true, bool includesCustomRoles = true, bool includeLegal = true)
        {
            var request = new RestRequest(GetApiUrl("/resources/AppsMngt/api/pull/self"));
            request.AddQueryParameter("roles", includeRoles.ToString().ToLower())
                .AddQueryParameter("custom", includesCustomRoles.ToString().ToLower())
                .AddQueryParameter("legal", includeLegal.ToString().ToLower());
            if (string.IsNullOrEmpty(platformTenantFilter) == false)
            {
                request.AddQueryParameter("platform", platformTenantFilter);
            }

            return ExecuteRequest<GetUserPlatformDataResponse>(request, "Get current user platform data");
        }

        /// <summary>
        /// Get a CSRF token to use for authentication from external application.
        /// **Value is updated on each calls, so take a new one before each query for logged session.**
        /// </summary>
        /// <returns></returns>
        public string GetCSRF()
        {
            try
            {
                var request = new RestRequest(GetApiUrl("/resources/AppsMngt/security/csrf"));
                var response = HttpApiClient.Execute(request);
                LogQuery(request, response, "Get a CSRF token Compass");
                if (response.IsSuccessful)
                {
                    var tokenInfo = JObject.Parse(response.Content);
                    return tokenInfo?["X-DS-CSRFTOKEN"]?.ToString();
                }
            }
            catch { }
            return "";
        }
    }
}
