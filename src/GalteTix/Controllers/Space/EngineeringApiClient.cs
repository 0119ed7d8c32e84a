/*
 * Wraps the dseng engineering web service of 3DSpace: each method builds a RestRequest for an
 * engineering item or instance URL, adds a $mask for detail reads or a JSON body for writes, and
 * hands it to the inherited ExecuteRequest or ExecuteRequestRaw with a log label. The inherited
 * Space client supplies tenant, security context and CSRF token handling. Detach works
 * differently: it adds the CSRF token and security context itself, sends through HttpApiClient
 * directly and logs the exchange afterwards.
 */
#region

using System.Collections.Generic;
using GalteTix.Models.Engineering;
using RestSharp;
using Method = RestSharp.Method;

#endregion

namespace GalteTix.Controllers.Space
{
    /// <summary>
    /// Client to use the Engineering rest API with the 3D Space
    /// </summary>
    public class EngineeringApiClient : Abstract3DSpaceWebServiceClient
    {
        /// <summary>
        /// Internal, so instances are created only inside this assembly; the security context goes
        /// to the base, which sends it as a header when it is not empty.
        /// </summary>
        internal EngineeringApiClient(Models.PlatformConnectionInfo platformConnectionInfo,
            string securityContext) :
            base(platformConnectionInfo, securityContext)
        {
        }

        /// <summary>
        /// Get Engineering Item by Engineering Item Id
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <returns></returns>
        public EngineeringApiResult GetEngineeringItemById(string engineeringItemId)
        {
            // A null or empty id returns null without sending any request.
            if (string.IsNullOrEmpty(engineeringItemId))
            {
                return null;
            }

            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dseng/dseng:EngItem/{engineeringItemId}"),
                Method.GET);

            // Selects the item Details mask, the same one the search method uses.
            request.AddQueryParameter("$mask", "dsmveng:EngItemMask.Details");

            return ExecuteRequest<EngineeringApiResult>(request, "Get engineering item by Id");
        }

        /// <summary>
        /// Create Engineering Item in Engineering Hub
        /// </summary>
        /// <param name="itemsToCreate"></param>
        /// <returns></returns>
        public EngineeringApiResult CreateEngineeringItem(List<EngineeringItemRequest> itemsToCreate)
        {
            // An ExpandoObject gives the body a single items property, so the JSON sent is
            // {"items":[...]} with one entry per request in the list.
            dynamic body = new System.Dynamic.ExpandoObject();
            body.items = itemsToCreate;

            var request = new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/dseng:EngItem"), Method.POST);
            request.AddJsonBody(body);
            return ExecuteRequest<EngineeringApiResult>(request, "Create new engineering item");
        }

        /// <summary>
        /// Fetch the engineering item instance by the Engineering Item ID and the Engineering Item Instance ID
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <param name="engineeringItemInstanceId"></param>
        /// <returns></returns>
        public EngineeringApiResult GetEngineeringItemInstanceById(string engineeringItemId,
            string engineeringItemInstanceId)
        {
            // Both ids are required; if either is null or empty, null comes back and no request is
            // made.
            if (string.IsNullOrEmpty(engineeringItemId) || string.IsNullOrEmpty(engineeringItemInstanceId))
            {
                return null;
            }

            // No method is given, so RestSharp's default GET is used.
            var request =
                new RestRequest(
                    GetApiUrl(
                        $"/resources/v1/modeler/dseng/dseng:EngItem/{engineeringItemId}/dseng:EngInstance/{engineeringItemInstanceId}"));
            request.AddQueryParameter("$mask", "dsmveng:EngInstanceMask.Details");

            return ExecuteRequest<EngineeringApiResult>(request, "Get engineering items instance by ID");
        }

        /// <summary>
        /// Fetch the engineering item instance by the Engineering Item ID
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <returns></returns>
        public EngineeringApiResult GetAllEngineeringItemInstanceByEngineeringItemId(string engineeringItemId)
        {
            if (string.IsNullOrEmpty(engineeringItemId))
            {
                return null;
            }

            var request =
                new RestRequest(
                    GetApiUrl($"/resources/v1/modeler/dseng/dseng:EngItem/{engineeringItemId}/dseng:EngInstance"));
            // Same instance Details mask as the single-instance lookup, applied to every instance
            // of the item.
            request.AddQueryParameter("$mask", "dsmveng:EngInstanceMask.Details");

            return ExecuteRequest<EngineeringApiResult>(request,
                "Get all engineering items instance by Engineering Item id");
        }

        /// <summary>
        /// Create Engineering Item Instance in Engineering Hub
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <param name="engineeringItemInstanceRequests"></param>
        /// <returns></returns>
        public EngineeringApiResult CreateEngineeringItemInstance(string engineeringItemId,
            List<EngineeringItemInstanceRequest> engineeringItemInstanceRequests)
        {
            // Wrapped as {"instances":[...]}; the parent item id goes only into the URL and is not
            // checked for empty here.
            dynamic body = new System.Dynamic.ExpandoObject();
            body.instances = engineeringItemInstanceRequests;

            var request =
                new RestRequest(GetApiUrl($"/resources/v1/modeler/dseng/dseng:EngItem/{engineeringItemId}/dseng:EngInstance"),
                    Method.POST);
            request.AddJsonBody(body);

            return ExecuteRequest<EngineeringApiResult>(request, "Create new engineering items instance");
        }

        /// <summary>
        /// Detach sub-itens from engineering hub
        /// </summary>
        /// <param name="listOfEngineeringItemInstanceId"></param>
        /// <returns></returns>
        public bool DetachEngineeringItemInstances(List<string> listOfEngineeringItemInstanceId)
        {
            // The list must not be null, because Count is read directly; an empty list counts as
            // success and sends nothing.
            if (listOfEngineeringItemInstanceId.Count == 0)
            {
                return true;
            }

            var request =
                new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/invoke/dseng:detachEngInstances"), Method.POST);

            // This request goes straight to HttpApiClient, so the CSRF token and security context
            // are attached here; with no token available it returns false without sending.
            if (!AddCSRFTokenToRequest(request))
            {
                return false;
            }

            AddSecurityContext(request);
            // The body is a bare JSON array of instance ids.
            request.AddJsonBody(listOfEngineeringItemInstanceId);
            var response = HttpApiClient.Execute(request);
            // Refreshes the cached CSRF token from the response when the response is successful
            // and carries one.
            ExtractCSRFTokenFromResponse(response);
            LogQuery(request, response, "Detach engineering item instances");
            // Success is judged only by the HTTP outcome; the response body is not read.
            return response.IsSuccessful;
        }

        /// <summary>
        /// Search Engineering Items with a search string
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        public EngineeringApiResult GetEngineeringItems(string search)
        {
            var request = new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/dseng:EngItem/search"), Method.GET);
            // Only an exact empty string leaves out $searchStr; any other value, null included, is
            // passed on.
            if (search != "")
            {
                request.AddQueryParameter("$searchStr", search);
            }

            request.AddQueryParameter("$mask", "dsmveng:EngItemMask.Details");

            return ExecuteRequest<EngineeringApiResult>(request, "Get engineering items");
        }

        /// <summary>
        /// Modify existing Engineering Item
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <param name="engineeringItemRequest"></param>
        /// <returns></returns>
        public EngineeringApiResult ModifyEngineeringItem(string engineeringItemId,
            EngineeringItemRequest engineeringItemRequest)
        {
            // {ID} is a RestSharp URL segment placeholder, filled by AddUrlSegment below when the
            // request is built.
            var request = new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/dseng:EngItem/{ID}"), Method.PATCH);

            request.AddUrlSegment("ID", engineeringItemId);
            // Only the Attributes part of the request object is sent as the PATCH body.
            request.AddJsonBody(engineeringItemRequest.Attributes);

            return ExecuteRequest<EngineeringApiResult>(request, "Modify engineering item");
        }

        /// <summary>
        /// Modify existing Engineering Item Instance
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <param name="engineeringIteminstanceId"></param>
        /// <param name="engItemInstanceRequest"></param>
        /// <returns></returns>
        public EngineeringApiResult ModifyEngineeringItemInstance(string engineeringItemId, string engineeringIteminstanceId,
            EngineeringItemInstanceRequest engItemInstanceRequest)
        {
            var request =
                new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/dseng:EngItem/{PID}/dseng:EngInstance/{ID}"),
                    Method.PATCH);
            // PID takes the parent item id and ID the instance id, giving
            // .../dseng:EngItem/<item>/dseng:EngInstance/<instance>.
            request.AddUrlSegment("PID", engineeringItemId);
            request.AddUrlSegment("ID", engineeringIteminstanceId);
            request.AddJsonBody(engItemInstanceRequest.Attributes);
            return ExecuteRequest<EngineeringApiResult>(request, "Modify engineering item instance");
        }

        /// <summary>
        /// Method to delete an engineering item
        /// </summary>
        /// <param name="engineeringItemId"></param>
        /// <returns></returns>
        public bool DeleteEngineeringItem(string engineeringItemId)
        {
            var request =
                new RestRequest(GetApiUrl("/resources/v1/modeler/dseng/dseng:EngItem/{ID}"), Method.DELETE);

            request.AddUrlSegment("ID", engineeringItemId);

            // The raw response is used because only success matters here; no result model is read.
            var response = ExecuteRequestRaw(request, "Delete engineering item.");

            // Comparing with true turns a null response into false instead of throwing.
            return response?.IsSuccessful == true;
        }
    }
}
