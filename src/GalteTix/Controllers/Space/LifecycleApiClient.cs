using RestSharp;
using GalteTix.Models;
using System.Collections.Generic;
using GalteTix.Models.Lifecycle;
using Dassault.Systemes.FrameworkExtensions;
using System.Linq;
using System;
using System.Dynamic;
using System.Runtime.Serialization;

namespace GalteTix.Controllers.Space
{
    /// <summary>
    /// Lifecycle API Client Controller
    /// </summary>
    public class LifecycleApiClient : Abstract3DSpaceWebServiceClient
    {
        /// <summary>
        /// Instances can only be created inside this assembly. The connection info and security
        /// context are passed to the base client, which builds the URLs and runs the requests.
        /// </summary>
        internal LifecycleApiClient(PlatformConnectionInfo platformConnectionInfo, string securityContext) : base(platformConnectionInfo, securityContext)
        {
        }

        /// <summary>
        /// Retrieve state graph of the object identified by given phId
        /// This method only works for FCS v6 and v9 platforms
        /// Can't be used on v11 SW where only v1 and v2 are available
        /// </summary>
        /// <param name="phId">Id of the object</param>
        /// <returns>All available states of the object</returns>
        public GetStateGraphResponse GetStateGraph(string phId)
        {
            // Sends a one-element batch to the list overload.
            return GetStateGraph(new List<string> { phId });
        }

        /// <summary>
        /// Retrieve state graph of the objects identified by given phId
        /// This method only works for FCS v6 and v9 platforms
        /// Can't be used on v11 SW where only v1 and v2 are available
        /// </summary>
        /// <param name="listOfPhId">List of ids of the objects</param>
        /// <returns>All available states of the object</returns>
        public GetStateGraphResponse GetStateGraph(List<string> listOfPhId)
        {
            // ExpandoObject lets each member assigned below become a JSON key of the same name in
            // the body.
            dynamic bodyData = new ExpandoObject();
            // The projection is lazy and is only enumerated when the body is serialized, so
            // listOfPhId must not change before the request is executed.
            bodyData.data = listOfPhId.Select((phid) => new { input = phid });

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/maturity/getStateGraph"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<GetStateGraphResponse>(request, "Get state graph");
        }

        /// <summary>
        /// This private API only works for FCS v6 platform
        /// It's not anymore available on v9 or v11 SW
        /// </summary>
        /// <param name="listOfObjectToGetVersionGraph"></param>
        /// <returns></returns>
        public LifeCycleResultPrivate GetVersionGraph(List<(string phId, HashSet<GraphRequestAttribut> attributesToGet)> listOfObjectToGetVersionGraph)
        {
            // Attributes requested for every entry whose own attribute set is null.
            var defaultAttributes = new HashSet<GraphRequestAttribut>()
            {
                GraphRequestAttribut.Name,
                GraphRequestAttribut.Revision,
                GraphRequestAttribut.EnterpriseExtension_V_PartNumber,
                GraphRequestAttribut.Owner,
                GraphRequestAttribut.Policy,
                GraphRequestAttribut.Type,
                GraphRequestAttribut.Project,
                GraphRequestAttribut.Ispublished,
                GraphRequestAttribut.Reserved,
                GraphRequestAttribut.ReservedBy,
                GraphRequestAttribut.Organization,
                GraphRequestAttribut.PLMReference_V_versionComment,
                GraphRequestAttribut.Vault,
                GraphRequestAttribut.XCADRepExtension_V_CADFileOrigin,
            };

            dynamic requestBody = new ExpandoObject();
            requestBody.graphRequests = new List<object>();
            foreach ((string objectId, HashSet<GraphRequestAttribut> attributesToGet) objectInfo in listOfObjectToGetVersionGraph)
            {
                // One graph request per object, keyed by physicalid.
                requestBody.graphRequests.Add(new
                {
                    physicalid = objectInfo.objectId,
                    attributes = (objectInfo.attributesToGet ?? defaultAttributes).Select((att) => att.GetAttributeOfType<EnumMemberAttribute>().Value)
                });
            }

            RestRequest graphRequest = new RestRequest(GetApiUrl("/resources/v1/dslc/versiongraph"), Method.POST);
            // All flags are always on, and the tenant is taken from the current platform
            // connection.
            graphRequest.AddQueryParameter("withThumbnail", "1")
                        .AddQueryParameter("withAttributes", "1")
                        .AddQueryParameter("withCopyFrom", "1")
                        .AddQueryParameter("withIsLastVersion", "1")
                        .AddQueryParameter("tenant", CurrentPlatformTenantName);

            graphRequest.AddJsonBody(requestBody);

            return ExecuteRequest<LifeCycleResultPrivate>(graphRequest, "Get version graph info");
        }

        public LifeCycleResultPrivate GetVersionGraph(List<string> listOfPhId, HashSet<GraphRequestAttribut> attributesToGet)
        {
            List<(string, HashSet<GraphRequestAttribut>)> listOfPhIdWithAttributes = new List<(string, HashSet<GraphRequestAttribut>)>();
            // The same attribute set is shared by every id. Passing null gives every id the
            // default attributes.
            listOfPhIdWithAttributes.AddRange(listOfPhId.Select((phId) => (phId, attributesToGet)));

            return GetVersionGraph(listOfPhIdWithAttributes);
        }

        /// <summary>
        /// With attributesToGet left null, the default attribute set is requested.
        /// </summary>
        public LifeCycleResultPrivate GetVersionGraph(string phId, HashSet<GraphRequestAttribut> attributesToGet = null)
        {
            return GetVersionGraph(new List<(string, HashSet<GraphRequestAttribut>)>()
            {
                (phId, attributesToGet)
            });
        }

        /// <summary>
        /// Reserve given object
        /// </summary>
        /// <param name="objectIdToReserve">Object to reserve</param>
        /// <returns></returns>
        public ResultEntry ReservePrivate(string objectIdToReserve)
        {
            List<string> listIdToReserve = new List<string>();
            listIdToReserve.Add(objectIdToReserve);
            // Only the first entry of the batch result is returned, and null is returned when the
            // response or its Results is null.
            return ReservePrivate(listIdToReserve)?.Results?[0];
        }

        /// <summary>
        /// Reserve given list of objects
        /// </summary>
        /// <param name="listObjectIdToReserve"></param>
        /// <returns></returns>
        public LifeCycleResultPrivate ReservePrivate(List<string> listObjectIdToReserve)
        {
            dynamic bodyData = new ExpandoObject();
            // The private reservation API takes URL strings, not ids. For example id "ABC" becomes
            // "model//ABC".
            bodyData.urls = listObjectIdToReserve.Select(idToReserve => "model//" + idToReserve);

            RestRequest request = new RestRequest(GetApiUrl("/resources/v1/collabServices/reservation/op/reserve"), Method.POST);
            // isMultiSel is "0" only for exactly one id. Any other count, including an empty list,
            // sends "1".
            request.AddQueryParameter("isMultiSel", listObjectIdToReserve.Count == 1 ? "0" : "1");
            request.AddQueryParameter("select", "physicalid");

            // Send to request handle the body
            request.AddJsonBody(bodyData);
            
            LifeCycleResultPrivate result = ExecuteRequest<LifeCycleResultPrivate>(request, "Reserve object with private API");
            // Only the message of the first error on the first entry is copied into ErrorMessage.
            // Errors on other entries stay only in the returned result.
            if (result != null && result.Results != null && result.Results[0].Errors != null)
            {
                ErrorMessage = result.Results[0].Errors[0].Message;
            }

            return result;
        }

        /// <summary>
        /// Reserve given object
        /// </summary>
        /// <param name="objectIdToReserve">Object to reserve</param>
        /// <returns></returns>
        public ResultEntry Reserve(string objectIdToReserve)
        {
            List<string> listIdToReserve = new List<string>();
            listIdToReserve.Add(objectIdToReserve);
            // A null result or a null Results gives null instead of an entry.
            return Reserve(listIdToReserve)?.Results?[0];
        }

        /// <summary>
        /// Reserve given list of objects
        /// </summary>
        /// <param name="listObjectIdToReserve"></param>
        /// <returns></returns>
        public LifeCycleResult Reserve(List<string> listObjectIdToReserve)
        {
            dynamic bodyData = new ExpandoObject();
            // The public v1 API takes a "data" array of physicalId objects, unlike the private
            // API's "urls" strings.
            bodyData.data = listObjectIdToReserve.Select(idToReserve => new { physicalId = idToReserve });

            RestRequest request = new RestRequest(GetApiUrl("/resources/v1/modeler/dslc/reservation/reserve"), Method.POST);

            // Send to request handle the body
            request.AddJsonBody(bodyData);

            LifeCycleResult result = ExecuteRequest<LifeCycleResult>(request, "Reserve object");
            // As in ReservePrivate, only the first error of the first entry is kept in
            // ErrorMessage.
            if (result != null && result.Results != null && result.Results[0].Errors != null)
            {
                ErrorMessage = result.Results[0].Errors[0].Message;
            }

            return result;
        }

        /// <summary>
        /// Unreserve the given object
        /// </summary>
        /// <param name="objectIdToUnreserve">Object to unreserve</param>
        /// <returns></returns>
        public ResultEntry UnreservePrivate(string objectIdToUnreserve)
        {
            List<string> listIdToUnreserve = new List<string>();
            listIdToUnreserve.Add(objectIdToUnreserve);
            // A null result or a null Results gives null instead of an entry.
            return UnreservePrivate(listIdToUnreserve)?.Results?[0];
        }

        /// <summary>
        /// Unreserve the given list of objects
        /// </summary>
        /// <param name="listObjectIdToUnreserve"></param>
        /// <returns></returns>
        public LifeCycleResultPrivate UnreservePrivate(List<string> listObjectIdToUnreserve)
        {
            dynamic bodyDataLifecycle = new ExpandoObject();
            // Same "model//" URL form as the private reserve call, so both private calls build
            // their body the same way.
            bodyDataLifecycle.urls = listObjectIdToUnreserve.Select(idToUnreserve => "model//" + idToUnreserve);

            RestRequest requestLifecycle = new RestRequest(GetApiUrl("/resources/v1/collabServices/reservation/op/unreserve"), Method.POST);
            // "0" only for a single id, "1" for every other count, as in ReservePrivate.
            requestLifecycle.AddQueryParameter("isMultiSel", listObjectIdToUnreserve.Count == 1 ? "0" : "1");
            requestLifecycle.AddQueryParameter("select", "physicalid");

            // Send to request handle the body
            requestLifecycle.AddJsonBody(bodyDataLifecycle);
            
            LifeCycleResultPrivate result = ExecuteRequest<LifeCycleResultPrivate>(requestLifecycle, "Unreserve object with private API");
            // As in ReservePrivate, only the first error of the first entry is kept in
            // ErrorMessage.
            if (result != null && result.Results != null && result.Results[0].Errors != null)
            {
                ErrorMessage = result.Results[0].Errors[0].Message;
            }

            return result;
        }

        /// <summary>
        /// Unreserve the given object
        /// </summary>
        /// <param name="objectIdToUnreserve">Object to unreserve</param>
        /// <returns></returns>
        public ResultEntry Unreserve(string objectIdToUnreserve)
        {
            List<string> listIdToUnreserve = new List<string>();
            listIdToUnreserve.Add(objectIdToUnreserve);
            // A null result or a null Results gives null instead of an entry.
            return Unreserve(listIdToUnreserve)?.Results?[0];
        }

        /// <summary>
        /// Unreserve the given list of objects
        /// </summary>
        /// <param name="listObjectIdToUnreserve"></param>
        /// <returns></returns>
        public LifeCycleResult Unreserve(List<string> listObjectIdToUnreserve)
        {
            dynamic bodyDataLifecycle = new ExpandoObject();
            bodyDataLifecycle.data = listObjectIdToUnreserve.Select(idToUnreserve => new { physicalId = idToUnreserve });

            RestRequest requestLifecycle = new RestRequest(GetApiUrl("/resources/v1/modeler/dslc/reservation/unreserve"), Method.POST);

            // Send to request handle the body
            requestLifecycle.AddJsonBody(bodyDataLifecycle);
            
            LifeCycleResult result = ExecuteRequest<LifeCycleResult>(requestLifecycle, "unreserve object");
            // As in Reserve, only the first error of the first entry is kept in ErrorMessage.
            if (result != null && result.Results != null && result.Results[0].Errors != null)
            {
                ErrorMessage = result.Results[0].Errors[0].Message;
            }

            return result;
        }

        /// <summary>
        /// Create a new version for the given object
        /// </summary>
        /// <param name="objectIdToCreateNewRevision"></param>
        /// <returns></returns>
        public ResultEntry CreateNewRevision(string objectIdToCreateNewRevision)
        {
            List<string> listIdToCreateNewRevision = new List<string>();
            listIdToCreateNewRevision.Add(objectIdToCreateNewRevision);
            // A null result or a null Results gives null instead of an entry.
            return CreateNewRevision(listIdToCreateNewRevision)?.Results?[0];
        }

        /// <summary>
        /// Get missing information to to create new revision of the given objects
        /// Entry is objectPhysialId to get attributes
        /// Available attributes to retrieve are:
        ///   - current
        ///   - description
        ///   - displayType
        ///   - title
        ///   - rquestedDataPkg
        /// </summary>
        /// <param name="listObjectIdToGetInfoToPrepareRevise"></param>
        /// <returns></returns>
        public LifeCycleResultPrivate GetPrepareReviseInfo(List<string> listObjectIdToGetInfoToPrepareRevise)
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listObjectIdToGetInfoToPrepareRevise.Select((phId) => new { input = phId });
            // These selectors are sent as-is, so they must use the server's attribute syntax, such
            // as "attribute[...]" and "type.kindof[...]".
            bodyData.attributes = new List<string>() { 
                "current",
                "displayType",
                // Revision comment can be already filled by the user during preparation phase
                "attribute[PLMReference.V_versionComment]",
                "type.kindof[PLMReference]",
            };

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/revise/prepare_revise"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResultPrivate>(request, "Get info to prepare revise operation (private API)");
        }

        /// <summary>
        /// Create a major revision of the given object
        /// </summary>
        /// <param name="listObjectDataToRevise">item1: PhysicalID, item2: revision comment</param>
        /// <returns>item1: PhysicalID of created revision, item2: PhysicalID of predecessors</returns>
        public LifeCycleResultPrivate CreateMajorRevision(List<(string objectPhId, string revisionComment)> listObjectDataToRevise)
        {
            dynamic bodyData = new ExpandoObject();
            // The revision comment is always sent under PLMReference.V_versionComment, even when
            // it is null or empty.
            bodyData.data = listObjectDataToRevise.Select((e) => new
            {
                objectId = e.objectPhId,
                attributes = new Dictionary<string, string>
                {
                    { "PLMReference.V_versionComment", e.revisionComment }
                }
            });

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/revise/major"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResultPrivate>(request, "Create major revision (private API)");
        }

        /// <summary>
        /// Get missing information to to create new branch of the given objects
        /// Entry is objectPhysialId to get attributes
        /// Available attributes to retrieve are:
        ///   - current
        ///   - description
        ///   - displayType
        ///   - title
        ///   - rquestedDataPkg
        /// </summary>
        /// <param name="listObjectIdToGetInfoToPrepareNewBranch"></param>
        /// <returns></returns>
        public LifeCycleResultPrivate GetPrepareNewBranchInfo(List<string> listObjectIdToGetInfoToPrepareNewBranch)
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listObjectIdToGetInfoToPrepareNewBranch.Select((phId) => new { input = phId });
            // The order of these selectors has no effect on the request. Each one names a value
            // shown when preparing the new branch.
            bodyData.attributes = new List<string>() { 
                "current",
                "attribute[PLMEntity.V_Name]",
                // This one is displayed as "Name" in UI and have to be filled
                "Title",
                // This one is displayed as "Comment" in UI and is optional
                "attribute[PLMReference.V_versionComment]",
                "type.kindof[PLMReference]",
                "imageUrl",
            };

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/newbranch/prepare_newbranch"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResultPrivate>(request, "Get info to prepare new branch operation (private API)");
        }

        /// <summary>
        /// Create a new branch of the given object
        /// </summary>
        /// <param name="listObjectDataToCreateNewBranch">item1: PhysicalID, item2: name of new branch, item3: revision comment</param>
        /// <returns>item1: PhysicalID of created version, item2: PhysicalID of predecessors</returns>
        public LifeCycleResultPrivate CreateNewBranch(List<(string objectPhId, string nameOfNewBranch, string revisionComment)> listObjectDataToCreateNewBranch)
        {
            dynamic bodyData = new ExpandoObject();
            // A block-bodied lambda is needed here because the attribute dictionary depends on
            // whether a name was given.
            bodyData.data = listObjectDataToCreateNewBranch.Select((e) =>
            {
                Dictionary<string, string> attributes = new Dictionary<string, string>
                {
                    { "PLMReference.V_versionComment", e.revisionComment }
                };

                // A null or empty branch name leaves PLMEntity.V_Name out of the attributes, so
                // only the comment is sent for that entry.
                if (!string.IsNullOrEmpty(e.nameOfNewBranch))
                {
                    attributes["PLMEntity.V_Name"] = e.nameOfNewBranch;
                }

                return new
                {
                    objectId = e.objectPhId,
                    attributes
                };
            });

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/newbranch/execute_newbranch"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResultPrivate>(request, "Create new branch (private API)");
        }

        /// <summary>
        /// Duplicate structure from given objects
        /// </summary>
        /// <param name="listOfPhIdToDuplicateObject"></param>
        /// <returns></returns>
        public DuplicateStructureResult DuplicateStructure(List<string> listOfPhIdToDuplicateObject, string prefix = "")
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listOfPhIdToDuplicateObject.Select(phId => new { input = phId });
            // With the default empty prefix no "options" member is ever assigned, so the JSON body
            // has no "options" key at all.
            if (!string.IsNullOrEmpty(prefix))
            {
                bodyData.options = new List<dynamic>() {
                    new
                    {
                        // Each option is described by its value type, its value and the option it
                        // sets; here a text value for "prefix".
                        type = "text",
                        value = prefix,
                        option = "prefix",
                    }
                };
            }

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/duplicate/structure"), Method.POST);
            request.AddJsonBody(bodyData);

            return ExecuteRequest<DuplicateStructureResult>(request, "Duplicate structure (private API)");
        }

        /// <summary>
        /// Create a new version for the given object
        /// </summary>
        /// <param name="listObjectIdToCreateNewRevision"></param>
        /// <returns></returns>
        public LifeCycleResult CreateNewRevision(List<string> listObjectIdToCreateNewRevision)
        {
            dynamic bodyData = new ExpandoObject();
            // One version is requested per physicalId. Results come back as one entry per input in
            // LifeCycleResult.Results.
            bodyData.data = listObjectIdToCreateNewRevision.Select(idToRevise => new { physicalId = idToRevise });

            RestRequest request = new RestRequest(GetApiUrl("/resources/v1/modeler/dslc/version/create"), Method.POST);

            // Send to request handle the body
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResult>(request, "Create new revision");
        }

        /// <summary>
        /// Get next states of the given object
        /// </summary>
        /// <param name="listObjectIdToCheckMaturityStates"></param>
        /// <returns></returns>
        public LifeCycleResult GetNextMaturityStates(List<string> listObjectIdToCheckMaturityStates)
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listObjectIdToCheckMaturityStates.Select(idToCheck => new { physicalId = idToCheck });

            RestRequest request = new RestRequest(GetApiUrl("/resources/v1/modeler/dslc/maturity/getNextStates"), Method.POST);

            // Send to request handle the body
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResult>(request, "Get next maturity states");
        }

        /// <summary>
        /// Change maturity state of given item to given maturity state
        /// </summary>
        /// <param name="listObjectIdNextMaturity">item1: PhysicalID, item2: next maturity</param>
        /// <returns></returns>
        public LifeCycleResult ChangeMaturityStates(List<(string objectId, MaturityStates nextMaturity)> listObjectIdNextMaturity)
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listObjectIdNextMaturity.Select(entry => new
            {
                physicalId = entry.objectId,
                nextState = Enum.GetName(typeof(MaturityStates), entry.nextMaturity)
            });

            RestRequest request = new RestRequest(GetApiUrl("/resources/v1/modeler/dslc/maturity/changeState"), Method.POST);

            // Send to request handle the body
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResult>(request, "Change maturity states");
        }

        /// <summary>
        /// This method is now available via private API
        /// It will be available for V1 API
        /// Change maturity state of given item to given maturity state
        /// </summary>
        /// <param name="listObjectIdNextMaturity">item1: PhysicalID, item2: next maturity</param>
        /// <returns></returns>
        public LifeCycleResultPrivate PromoteMaturityState(List<(string objectId, MaturityStates nextMaturity)> listObjectIdNextMaturity)
        {
            dynamic bodyData = new ExpandoObject();
            bodyData.data = listObjectIdNextMaturity.Select(entry => new
            {
                objectId = entry.objectId,
                targetState = Enum.GetName(typeof(MaturityStates), entry.nextMaturity)
            });

            RestRequest request = new RestRequest(GetApiUrl("/resources/lifecycle/maturity/promote"), Method.POST);

            // Send to request handle the body
            request.AddJsonBody(bodyData);

            return ExecuteRequest<LifeCycleResultPrivate>(request, "Change maturity states (private API)");
        }
    }
}
