/*
 * Wraps the platform's dsxcad modeler web service for CAD objects: creating, reading, searching,
 * updating and deleting them, linking them to engineering items, and moving their authoring files
 * in and out of FCS. An upload takes two steps: StoreFileInFcs gets a check-in ticket and pushes
 * the file, then the returned receipt and an MD5 of the local file go into a DsxcadAuthoringFile
 * that CreateXCadFile or the Modify call attaches to the object. Downloads work the same way, with
 * a download ticket followed by a GET to the ticket URL. Updates carry the object's current
 * cestamp, which is read with GetXCadFileById when the caller passes none. All traffic goes
 * through the base class's ExecuteRequest, ExecuteRequestRaw and DownloadFile helpers.
 */
using GalteTix.Models;
using GalteTix.Models.CadDesignIntegration;
using NLog;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace GalteTix.Controllers.Space
{
    public class CADDesignIntegrationApiClient : Abstract3DSpaceWebServiceClient
    {
        /// <summary>
        /// Member names are put into URLs through string interpolation, so renaming a member
        /// changes the endpoint: Part becomes the path segment "dsxcad:Part".
        /// </summary>
        public enum CadObjectType
        {
            Part,
            Representation,
            Drawing,
            ElecProject,
            Symbol,
            Template,
        }
        /// <summary>
        /// Each member has an explicit value, so reordering the members does not change their
        /// numbers.
        /// </summary>
        internal enum PlatformInternalCadObjectType
        {
            XCADNonPSBaseRepReference = 1,
            XCADSymbol = 4,
            XCADElectricalProject = 3,
            XCADTemplate = 5,
            VPMReference = 0,
            Drawing = 2,
        }

        /// <summary>
        /// Internal, so only code in this assembly can create the client; the connection info and
        /// security context are passed on to the base class, which builds URLs and sends requests.
        /// </summary>
        internal CADDesignIntegrationApiClient(PlatformConnectionInfo platformConnectionInfo, string securityContext)
        : base(platformConnectionInfo, securityContext)
        { }

        public bool LinkEngineeringItemWithXCadFile(CadObjectType cadObjectType, string platformId, string engineeringItemId)
        {
            // A missing id on either side returns false without sending any request.
            if (string.IsNullOrEmpty(platformId) ||
                string.IsNullOrEmpty(engineeringItemId))
                return false;

            // The engineering item is addressed by its type and a relative resource path built
            // from its id; Detach sends the same body, so the two methods must stay in step.
            var attachRequest = new AttachRequest
            {
                Cadlinktype = "Physical Product",
                Id = engineeringItemId,
                Source = "$3DSpace",
                Type = "dseng:EngItem",
                RelativePath = "resource/v1/dseng/dseng:EngItem/" + engineeringItemId
            };

            // Returns true only when the Attach call yields a non-null result.
            return AttachToXCadFile(cadObjectType, attachRequest, platformId) != null;
        }

        public bool RemoveLinkEngineeringItemWithXCadFile(CadObjectType cadObjectType, string platformId, string engineeringItemId)
        {
            if (string.IsNullOrEmpty(platformId) ||
                string.IsNullOrEmpty(engineeringItemId))
                return false;

            var attachRequest = new AttachRequest
            {
                Cadlinktype = "Physical Product",
                Id = engineeringItemId,
                Source = "$3DSpace",
                Type = "dseng:EngItem",
                RelativePath = "resource/v1/dseng/dseng:EngItem/" + engineeringItemId
            };

            return DetachFromXCadFile(cadObjectType, attachRequest, platformId) != null;
        }

        public CadDesignIntegrationApiResult AttachToXCadFile(CadObjectType cadObjectType, AttachRequest attachRequest, string platformId)
        {
            // The object type and platform id are both part of the path, so the type must match
            // the object's real type for the call to reach it.
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{platformId}/Attach"), Method.POST);
            request.AddJsonBody(attachRequest);

            return ExecuteRequest<CadDesignIntegrationApiResult>(request, description: "Create link between XCad file and an engineering item");
        }
        public CadDesignIntegrationApiResult DetachFromXCadFile(CadObjectType cadObjectType, AttachRequest attachRequest, string platformId)
        {
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{platformId}/Detach"), Method.POST);
            request.AddJsonBody(attachRequest);

            return ExecuteRequest<CadDesignIntegrationApiResult>(request, description: "Remove the link between XCad file and an engineering item");
        }

        /// <summary>
        /// Returns null if the upload fails or the file cannot be read for hashing; otherwise the
        /// structure names the file, the FCS receipt and the checksum.
        /// </summary>
        public DsxcadAuthoringFile CreateFileStructureInPlatform(CadObjectType cadObjectType, string filePath)
        {
            string receipt = StoreFileInFcs(cadObjectType, filePath);

            if (string.IsNullOrEmpty(receipt))
                return null;

            // compute md5
            string md5;
            try
            {
                using (var md5Instance = MD5.Create())
                {
                    using (var fileStream = File.OpenRead(filePath))
                    {
                        // ComputeHash gives 16 bytes, which BitConverter renders as "AB-CD-...".
                        // Removing the dashes and lowercasing gives a 32-character lowercase hex
                        // string.
                        md5 = BitConverter.ToString(md5Instance.ComputeHash(fileStream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch
            {
                // The file has already been pushed to FCS by this point, so a read failure here
                // still leaves that upload in place but returns no structure.
                return null;
            }

            DsxcadAuthoringFile structure = new DsxcadAuthoringFile()
            {
                Filename = Path.GetFileName(filePath),
                Receipt = receipt,
                Md5 = md5
            };

            return structure;
        }

        public CadDesignIntegrationApiResult CreateXCadFile(CadObjectType cadObjectType, List<CreateOrUpdateNonPsRepresentationRequest> itemsToCreate)
        {
            // An ExpandoObject lets the body serialize as a JSON object with a single "items"
            // array holding every item to create.
            dynamic request = new ExpandoObject();

            request.items = itemsToCreate;

            RestRequest restReq = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}"), Method.POST);
            restReq.AddJsonBody(request);

            return ExecuteRequest<CadDesignIntegrationApiResult>(restReq, description: $"Create XCadFile of type {cadObjectType}");
        }

        public CadDesignIntegrationApiResult UpdateMetadataXCadFile(CadObjectType cadObjectType, string idToUpdate, string title, string description, string ceStamp = null)
        {
            // The update needs the object's current stamp; when the caller has none it is fetched
            // first, and null is returned if there is no first member or its stamp is empty.
            if (ceStamp == null)
            { 
                CadDesignIntegrationApiResult apiResult = GetXCadFileById(cadObjectType, idToUpdate);

                if (apiResult == null || string.IsNullOrEmpty(apiResult.Member?.FirstOrDefault()?.Cestamp))
                    return null;

                ceStamp = apiResult.Member[0].Cestamp;
            }

            // Only title, description and cestamp are sent, so this changes metadata without
            // touching the authoring file.
            dynamic request = new ExpandoObject();

            request.title = title;
            request.description = description;
            request.cestamp = ceStamp;

            RestRequest restReq = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{idToUpdate}"), Method.PUT);
            restReq.AddJsonBody(request);

            return ExecuteRequest<CadDesignIntegrationApiResult>(restReq, description: $"Update metadada of a XCADFile of type {cadObjectType}");
        }

        public CadDesignIntegrationApiResult UpdateXCadFile(CadObjectType cadObjectType, Attributes attributeToUpdate, string idToUpdate)
        {
            // Unlike the metadata PUT, this posts to the Modify action with a full Attributes
            // object, which can also carry a new authoring file.
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{idToUpdate}/Modify"), Method.POST);
            request.AddJsonBody(attributeToUpdate);

            return ExecuteRequest<CadDesignIntegrationApiResult>(request, description: $"Update xcad file of type {cadObjectType}");
        }

        public CadDesignIntegrationApiResult GetXCadFileById(CadObjectType cadObjectType, string id)
        {
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{id}"), Method.GET);
            // The Details mask is requested so the response members include fields such as the
            // cestamp that the update methods read.
            request.AddQueryParameter("$mask", "dsmvxcad:xCADRepMask.Details");

            return ExecuteRequest<CadDesignIntegrationApiResult>(request, description: $"Get XCadFile of type {cadObjectType}");
        }

        /// <summary>
        /// Order matters: the file is uploaded and hashed first, then the stamp is resolved, then
        /// Modify attaches the new file and renames the object after the file name without its
        /// extension.
        /// </summary>
        public Member UpdateXCadFile(CadObjectType cadObjectType, string filePath, string description, string existingTewzipId, string ceStamp = null)
        {
            DsxcadAuthoringFile fileToStoreData = CreateFileStructureInPlatform(cadObjectType, filePath);

            if (fileToStoreData == null)
                return null;

            if (ceStamp == null)
            {
                CadDesignIntegrationApiResult apiResult = GetXCadFileById(cadObjectType, existingTewzipId);

                if (apiResult == null || string.IsNullOrEmpty(apiResult.Member?.FirstOrDefault()?.Cestamp))
                    return null;

                ceStamp = apiResult.Member[0].Cestamp;
            }

            Attributes attributesToUpdate = new Attributes
            {
                Title = Path.GetFileNameWithoutExtension(filePath),
                Description = description,
                Cestamp = ceStamp,
                DsxcadAuthoringFile = fileToStoreData
            };

            CadDesignIntegrationApiResult result = UpdateXCadFile(cadObjectType, attributesToUpdate, existingTewzipId);

            // Only the first member of the response is returned, or null when the call or its
            // member list is null.
            return result?.Member?[0];
        }

        /// <summary>
        /// Builds a one-item create request. For example, "C:\work\bracket.dwg" gives the title
        /// "bracket" and the authoring file name "bracket.dwg".
        /// </summary>
        public Member StoreNewXCadFile(CadObjectType cadObjectType, string filePath, string description, string weakType, string cadOrigin)
        {
            DsxcadAuthoringFile fileToStoreData = CreateFileStructureInPlatform(cadObjectType, filePath);

            if (fileToStoreData == null)
                return null;

            List<CreateOrUpdateNonPsRepresentationRequest> itemsToCreate = new List<CreateOrUpdateNonPsRepresentationRequest>()
            {
                new CreateOrUpdateNonPsRepresentationRequest
                {
                    Attributes = new Attributes
                    {
                        Title = Path.GetFileNameWithoutExtension(filePath),
                        Cadtype = weakType,
                        Description = description,
                        DsxcadXCadAttributes = new DsxcadXCadAttributes
                        {
                            Cadorigin = cadOrigin
                        },
                        DsxcadAuthoringFile = fileToStoreData
                    }
                }
            };

            CadDesignIntegrationApiResult result = CreateXCadFile(cadObjectType, itemsToCreate);

            return result?.Member?[0];
        }

        public string DownloadXCadFile(CadObjectType cadObjectType, string tewzipId, string outputFolderPath)
            => DownloadFileFromFCS(cadObjectType, tewzipId, outputFolderPath);
        /// <summary>
        /// Two round trips: a POST asks for a download ticket, then a GET to the ticket URL fetches
        /// the bytes. Returns the local path on success and null on any failed step.
        /// </summary>
        public string DownloadFileFromFCS(CadObjectType cadObjectType, string objectIdToDownload, string outputFolderPath)
        {
            if (string.IsNullOrEmpty(objectIdToDownload) ||
                string.IsNullOrEmpty(outputFolderPath))
                return null;

            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{objectIdToDownload}/dsxcad:AuthoringFile/DownloadTicket"), Method.POST);
            request.AddHeader("Content-type", "application/json");
            
            IRestResponse responseObject = ExecuteRequestRaw(request, $"Get a checkout ticket for {cadObjectType} object", true, true);

            if (!responseObject.IsSuccessful)
                return null;

            // The ticket response gives the URL, the name of the form parameter that carries the
            // ticket, the ticket itself and the server's file name.
            JObject resultObject = JObject.Parse(responseObject.Content);
            string ticketUrl = resultObject?["ticketURL"]?.ToString();
            string ticketParameterName = resultObject?["jobticket"]?.ToString();
            string ticket = resultObject?["ticket"]?.ToString();
            string fileName = resultObject?["filename"]?.ToString();

            // extract file from fcs
            string filePath = Path.Combine(outputFolderPath, fileName);
            // The file name comes from the server, so the combined path is rejected if it resolves
            // outside the output folder.
            if (!IsInsideFolder(outputFolderPath, filePath))
                return null;

            RestRequest downloadRequest = new RestRequest(ticketUrl, Method.GET);
            downloadRequest.AddParameter(ticketParameterName, ticket);

            // DownloadFile writes to filePath; its boolean result picks between returning the path
            // and null.
            return DownloadFile(downloadRequest, filePath, description: $"Download file ([{cadObjectType}] {Path.GetFileName(filePath)}) from FCS") ?
                filePath : null;
        }

        private static bool IsInsideFolder(string folderPath, string filePath)
        {
            // Trimming the separators and adding exactly one stops sibling folders from matching
            // by prefix. "C:\out" becomes "C:\out\", so "C:\outer\a.txt" fails, and
            // "C:\out\..\a.txt" resolves to "C:\a.txt" and fails as well.
            string baseFull = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(filePath);
            // The comparison ignores case.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the raw body of the FCS upload response, which callers use as the receipt, or
        /// null if the file is missing, the ticket request fails or any ticket field is empty.
        /// </summary>
        private string StoreFileInFcs(CadObjectType cadObjectType, string filePath)
        {
            if (!File.Exists(filePath))
                return null;

            // get the store ticket
            dynamic ticketBody = new ExpandoObject();

            // Asks for one ticket for one file; the values are sent as strings.
            ticketBody.FileNumber = "1";
            ticketBody.TicketNumber = "1";
            ticketBody.Type = $"dsxcad:{cadObjectType}";

            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/CheckinTicket"), Method.POST);
            request.AddJsonBody(ticketBody);

            IRestResponse responseTicket = ExecuteRequestRaw(request, $"Get a checking ticket for {cadObjectType} object", true, true);

            if (!responseTicket.IsSuccessful)
                return null;

            JObject resultObject = JObject.Parse(responseTicket.Content);
            string ticketUrl = resultObject?["ticketURL"]?.ToString();
            string ticketParameterName = resultObject?["jobticket"]?.ToString();
            // The check-in response holds a tickets array and only the first entry is used, while
            // the download response carries a single ticket field.
            string ticket = resultObject?["tickets"]?[0]?.ToString();

            if (string.IsNullOrEmpty(ticketUrl) || string.IsNullOrEmpty(ticketParameterName) || string.IsNullOrEmpty(ticket))
                return null;

            // push file
            RestRequest postRequest = new RestRequest(ticketUrl, Method.POST)
            {
                Timeout = int.MaxValue,
                ReadWriteTimeout = int.MaxValue
            };

            postRequest.AddHeader("Content-Type", "multipart/form-data");
            // The ticket goes in a form field named by the jobticket value, and the file part is
            // named after the file.
            postRequest.AddParameter(ticketParameterName, ticket);
            postRequest.AddFile(Path.GetFileName(filePath), filePath, "application/octet-stream");

            IRestResponse postTicketResult = ExecuteRequestRaw(postRequest, $"Push a new file ([{cadObjectType}] {Path.GetFileName(filePath)}) in FCS", true, true);

            if (!postTicketResult.IsSuccessful)
                return null;

            return postTicketResult.Content; // Get Receipt
        }

        /// <summary>
        /// Paging is done through $top and $skip: with the defaults, "*" matches any text and the
        /// first 50 results are returned, and skip=50 gives the next page.
        /// </summary>
        public CadDesignIntegrationApiResult Search(CadObjectType cadObjectType, string textSearch = "*", int top = 50, int skip = 0)
        {
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/Search"), Method.GET);
            request
                .AddQueryParameter("$searchStr", textSearch)
                .AddQueryParameter("$mask", "dsmvxcad:xCADRepMask.Details")
                .AddQueryParameter("$top", top.ToString())
                .AddQueryParameter("$skip", skip.ToString());

            return ExecuteRequest<CadDesignIntegrationApiResult>(request, description: "Search Representation");
        }

        public bool DeleteXCadFile(CadObjectType cadObjectType, string platformId)
        {
            RestRequest request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/" + platformId), Method.DELETE);

            IRestResponse responseObject = ExecuteRequestRaw(
                request,
                "Delete XCad File.",
                true,
                true);

            // A null response counts as failure; otherwise the HTTP success flag is returned.
            if (responseObject == null)
            {
                return false;
            }
            return responseObject.IsSuccessful;
        }
    }
}
