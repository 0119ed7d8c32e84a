using GalteTix.Models;
using GalteTix.Models.Swym;
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;

namespace GalteTix.Controllers.Swym
{
    /// <summary>
    /// Abstract webservice client for Swym
    /// </summary>
    public abstract class AbstractSwymWebServiceClient : AbstractWebServiceClient
    {
        public AbstractSwymWebServiceClient(PlatformConnectionInfo platformConnectionInfo) : base(platformConnectionInfo, PlatformService.Swym) { }

        /// <summary>
        /// Before executing a request
        /// </summary>
        protected override bool BeforeExecutingRequest(RestRequest request)
        {
            if (false == base.BeforeExecutingRequest(request))
            {
                return false;
            }
            if (false == AddCSRFTokenToRequest(request))
            {
                return false;
            }
            request.AddQueryParameter("tenant", CurrentPlatformTenantName);

            return true;
        }

        /// <summary>
        /// Get CSRF token for authenticated services
        /// </summary>
        /// <returns>CSRF token when available, null otherwise</returns>
        public string GetCSRFToken()
        {
            try
            {
                var request = new RestRequest(GetApiUrl("/api/index/tk"));
                var response = HttpApiClient?.Get(request);
                LogQuery(request, response, "Get a CSRF token 3Dswym");
                if (response?.IsSuccessful == true)
                {
                    var tokenInfo = JObject.Parse(response.Content);
                    return tokenInfo?["result"]?["ServerToken"]?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Add an swym CSRF token to request.
        /// No need to reset CSRF token, you can obtain any and may not hit limitations.
        /// </summary>
        protected bool AddCSRFTokenToRequest(RestSharp.RestRequest restRequest)
        {
            var CSRFToken = GetCSRFToken();
            if (string.IsNullOrEmpty(CSRFToken))
            {
                return false;
            }
            restRequest.AddHeader("X-DS-SWYM-CSRFTOKEN", CSRFToken);
            return true;
        }
    }


    /// <summary>
    /// This web services client handles requests to Swym applications.
    /// </summary>
    public class SwymUserApiClient : AbstractSwymWebServiceClient
    {

        internal SwymUserApiClient(PlatformConnectionInfo platformConnectionInfo) : base(platformConnectionInfo) { }

        #region Get information

        /// <summary>
        /// Get current logged swym user
        /// </summary>
        public SywmApiResult GetCurrentUser()
        {
            var request = new RestRequest(GetApiUrl("/api/user/getcurrent"));

            return ExecuteRequest<SywmApiResult>(request, "Get information of current user from swym");
        }

        /// <summary>
        /// Download a user picture
        /// </summary>
        /// <param name="userLogin">User login</param>
        /// <param name="outputFilePath">Output file path</param>
        /// <param name="pictureSize">Picture size: the smallest of the three sizes being umini, mini, or normal, the largest.</param>
        public bool DownloadUserPicture(string userLogin, string outputFilePath, PictureSize pictureSize = PictureSize.normal)
        {
            var request = new RestRequest(GetApiUrl("/api/user/getpicture/format/{pictureSize}/login/{userLogin}"));
            // We can't rely on automatic Accept MIME type, finally the question of formulating the query can be complicated! Auth 401 access denied occurred without
            request.AddHeader("Accept", "image/png");
            request.AddUrlSegment("pictureSize", pictureSize.ToString())
                .AddUrlSegment("userLogin", userLogin);

            return DownloadFile(request, outputFilePath, "Download user picture");
        }

        /// <summary>
        /// Download current logged user picture.
        /// </summary>
        public bool DownloadCurrentUserPicture(string outputFilePath, PictureSize pictureSize = PictureSize.normal)
        {
            var response = GetCurrentUser();
            if (response == null || response?.Result?.Login == null)
            {
                return false;
            }

            return DownloadUserPicture(response.Result.Login, outputFilePath, pictureSize);
        }

        /// <summary>
        /// Available picture sizes
        /// </summary>
        public enum PictureSize
        {
            /// <summary>
            /// Smallest picture size
            /// </summary>
            umini,

            /// <summary>
            /// Small picture size
            /// </summary>
            mini,

            /// <summary>
            /// Normal picture size
            /// </summary>
            normal
        }

        #endregion
    }
}
