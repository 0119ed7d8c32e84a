/*
 * Uploads local files and creates, versions or revises documents attached to a parent object
 * through REST calls. StoreAssociateDocument is the entry point: it checks that the file exists,
 * then picks one of three paths from whether a document id is given and whether a revision is
 * requested. Each path first pushes the file through SendFileToFCS, which gets a check-in ticket,
 * posts the file to the URL that ticket names, and hands back the response body for use as the
 * document's Receipt. The revision path also calls the lifecycle service, updates the new
 * revision, and then moves the parent link from the old document to the new one. A failed check at
 * any step makes the public method return null.
 */
using GalteTix.Models;
using GalteTix.Models.Document;
using GalteTix.Models.Lifecycle;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using File = GalteTix.Models.Document.File;

namespace GalteTix.Controllers.Space
{
    /// <summary>
    /// Keeps no state of its own; every call goes through the base class's ExecuteRequest or its
    /// HttpApiClient, using the connection info and security context passed in at construction.
    /// </summary>
    public class DocumentApiClient : Abstract3DSpaceWebServiceClient
    {
        internal DocumentApiClient(PlatformConnectionInfo platformConnectionInfo, string securityContext) : base(platformConnectionInfo, securityContext)
        {
        }

        /// <summary>
        /// An empty or null id returns null without any request. The version and revision paths
        /// also use this lookup to find the id of the file already attached.
        /// </summary>
        public Document GetDocumentById(string docId)
        {
            if(string.IsNullOrEmpty(docId))
            {
                return null;
            }

            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/{docId}"));
            return ExecuteRequest<Document>(request, $"Get a document by its ID", true);
        }

        public Document GetDocumentByParentId(string parentId)
        {
            if (string.IsNullOrEmpty(parentId))
            {
                return null;
            }

            // The query parameters limit the result to documents linked from the parent through
            // the SpecificationDocument relation, the same relation every create and update in
            // this class sets.
            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/parentId/{parentId}"));
            request.AddUrlSegment("parentId", parentId);
            request.AddQueryParameter("parentDirection", "from");
            request.AddQueryParameter("parentRelName", "SpecificationDocument");
            return ExecuteRequest<Document>(request, $"Get a document by it's parent ID", true);
        }

        /// <summary>
        /// Create a new revision of an existing doc before doing an udpdate.
        /// </summary>
        /// <param name="documentPhId"></param>
        /// <returns></returns>
        public LifeCycleResult CreateDocumentRevision(string documentPhId)
        {
            // The body is a dynamic object, so it is sent as a top-level "data" array whose single
            // entry carries the id of the document to revise.
            dynamic jsonBody = new ExpandoObject();
            jsonBody.data = new List<Data>()
            {
                new Data()
                {
                    Id = documentPhId
                }
            };
            // The caller reads Results[0].Id from this result as the id of the newly created
            // revision.
            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dslc/version/create"), Method.POST);
            request.AddJsonBody(jsonBody);
            return ExecuteRequest<LifeCycleResult>(request, $"create new document revision from lifecycle", true);
        }

        /// <summary>
        /// Store and asscoiate a file to a given object.
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="filePath"></param>
        /// <param name="documentPhId"></param>
        /// <returns></returns>
        public Document StoreAssociateDocument(string parentId, string filePath, string documentPhId = null, bool createANewRevision =false)
        {
            // A missing file stops everything before any network call, so nothing is uploaded or
            // created.
            if(!System.IO.File.Exists(filePath))
            {
                return null;
            }

            // An empty id creates a new document. An id with createANewRevision false updates that
            // document in place as a new version. An id with the flag true creates a revision
            // first. For example, ("P1", "a.pdf", "D7", true) takes the third branch.
            if (string.IsNullOrEmpty(documentPhId))
            {
                return StoreNewAssociatedDocument(parentId, filePath);
            }
            else if(!string.IsNullOrEmpty(documentPhId) && !createANewRevision)
            {
                return StoreCreateNewVersionAssociatedDocument(parentId, filePath, documentPhId);
            }
            else if (!string.IsNullOrEmpty(documentPhId) && createANewRevision)
            {
                return StoreCreateNewRevisionAssociatedDocument(parentId, filePath, documentPhId);
            }

            return null;
        }

        /// <summary>
        /// Create a new document.
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private Document StoreNewAssociatedDocument(string parentId, string filePath)
        {
            // The file is uploaded before the document is built, because the returned body becomes
            // the Receipt that ties the new document to the uploaded content.
            var fcsTicket = SendFileToFCS(filePath);
            if (string.IsNullOrEmpty(fcsTicket))
            {
                return null;
            }

            var documentModel = new Document();
            var data = new Data()
            {
                DataElements = new DataElements()
                {
                    Title = Path.GetFileNameWithoutExtension(filePath),
                    Description = "Generic description",
                    Comments = "Generic comment",
                    Receipt = fcsTicket,
                    ParentDirection = "from",
                    ParentId = parentId,
                    ParentRelName = "SpecificationDocument"
                },
                RelatedData = new RelatedData()
                {
                    Files = new List<File>()
                    {
                        new File()
                        {
                            // CREATE adds the file as a new attachment. The file title keeps its
                            // extension while the document title drops it, so "spec.pdf" gives
                            // document "spec" and file "spec.pdf".
                            UpdateAction = "CREATE",
                            DataElements = new FileDataElements()
                            {
                                Title = Path.GetFileName(filePath)
                            }
                        }
                    }
                }
            };
            documentModel.Data.Add(data);

            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents"), Method.POST);
            request.AddJsonBody(documentModel);
            return ExecuteRequest<Document>(request, $"Create a document", true);
        }

        /// <summary>
        /// Create a new revision/version of an existing document.
        /// Requires the Id of the document
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="filePath"></param>
        /// <param name="documentPhId"></param>
        /// <returns></returns>
        private Document StoreCreateNewVersionAssociatedDocument(string parentId, string filePath, string documentPhId)
        {
            var fcsTicket = SendFileToFCS(filePath);
            if (string.IsNullOrEmpty(fcsTicket))
            {
                return null;
            }

            var documentModel = new Document();
            // Takes the id of the first file on the existing document. If the lookup fails or the
            // document has no files, the null-conditional chain leaves this id null.
            var fileIdAlreadyPresent = GetDocumentById(documentPhId)?.Data?.FirstOrDefault()?.RelatedData?.Files?.FirstOrDefault()?.Id;
            var data = new Data()
            {
                Id = documentPhId,
                DataElements = new DataElements()
                {
                    Title = Path.GetFileNameWithoutExtension(filePath),
                    Description = "Generic description",
                    Comments = "Generic comment",
                    Receipt = fcsTicket,
                    ParentDirection = "from",
                    ParentId = parentId,
                    ParentRelName = "SpecificationDocument"
                },
                RelatedData = new RelatedData()
                {
                    Files = new List<File>()
                    {
                        new File()
                        {
                            // REVISE together with the existing file id replaces that file's
                            // content inside the same document rather than attaching a second
                            // file.
                            UpdateAction = "REVISE",
                            Id = fileIdAlreadyPresent,
                            DataElements = new FileDataElements()
                            {
                                Title = Path.GetFileName(filePath)
                            }
                        }
                    }
                }
            };
            documentModel.Data.Add(data);

            // The doubled braces leave a literal {docId} placeholder in the interpolated string,
            // which AddUrlSegment fills on the next line.
            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/{{docId}}"), Method.PUT);
            request.AddUrlSegment("docId", documentPhId);
            request.AddJsonBody(documentModel);
            return ExecuteRequest<Document>(request, $"Update a document (new version)", true);
        }

        /// <summary>
        /// Create a new revision of an existing document.
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="filePath"></param>
        /// <param name="documentPhId"></param>
        /// <returns></returns>
        private Document StoreCreateNewRevisionAssociatedDocument(string parentId, string filePath, string documentPhId)
        {
            // The upload runs before the lifecycle call, so a failed upload returns before any
            // revision is created on the server.
            var fcsTicket = SendFileToFCS(filePath);
            if (string.IsNullOrEmpty(fcsTicket))
            {
                return null;
            }

            // CALL REVISION
            var newRevisionResult = CreateDocumentRevision(documentPhId);
            // The new revision's id is taken from the first lifecycle result. Without it, nothing
            // else can be addressed, so the method stops.
            if(string.IsNullOrEmpty(newRevisionResult?.Results?[0]?.Id))
            {
                return null;
            }

            var docPhId = newRevisionResult.Results?[0]?.Id;

            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/{{docId}}"), Method.PUT);
            request.AddUrlSegment("docId", docPhId);
            // The file id is read from the new revision, not the original, because the revision's
            // own file is the one being replaced.
            var fileIdAlreadyPresent = GetDocumentById(docPhId)?.Data?.FirstOrDefault()?.RelatedData?.Files?.FirstOrDefault()?.Id;

            var documentModel = new Document();
            var data = new Data()
            {
                Id = docPhId,
                DataElements = new DataElements()
                {
                    Title = Path.GetFileNameWithoutExtension(filePath),
                    Description = "Generic description",
                    Comments = "Generic comment",
                    Receipt = fcsTicket,
                    ParentDirection = "from",
                    ParentId = parentId,
                    ParentRelName = "SpecificationDocument"
                },
                RelatedData = new RelatedData()
                {
                    Files = new List<File>()
                    {
                        new File()
                        {
                            UpdateAction = "REVISE",
                            Id = fileIdAlreadyPresent,
                            DataElements = new FileDataElements()
                            {
                                Title = Path.GetFileName(filePath)
                            }
                        }
                    }
                }
            };
            documentModel.Data.Add(data);
            request.AddJsonBody(documentModel);


            // This update result is what the method finally returns, once the relinking below has
            // also succeeded.
            var resultUpdateNewRevision = ExecuteRequest<Document>(request, $"Update a new revised document", true);
            if(resultUpdateNewRevision == null)
            {
                return null;
            }


            //connect and disconnect command
            //connect the new revision to the parent
            var connectAndDisconnectNewRevisionRequest = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents?parentRelName=SpecificationDocument&parentDirection=from"), Method.POST);
            // One POST carries two entries. The new revision gets a CONNECT to the parent, and the
            // original document gets a DISCONNECT from it, so the parent ends up linked to the
            // revision only. NONE leaves each document's own fields as they are.
            var documentModelConnect = new Document();
            documentModelConnect.Data.Add(new Data()
            {
                Id = docPhId,
                UpdateAction = "NONE",
                RelatedData = new RelatedData()
                {
                    Parents = new List<Data>()
                    {
                        new Data()
                        {
                            Id = parentId,
                            UpdateAction = "CONNECT"
                        }
                    }
                }
            });

            documentModelConnect.Data.Add(new Data()
            {
                Id = documentPhId,
                UpdateAction = "NONE",
                RelatedData = new RelatedData()
                {
                    Parents = new List<Data>()
                    {
                        new Data()
                        {
                            Id = parentId,
                            UpdateAction = "DISCONNECT"
                        }
                    }
                }
            });


            connectAndDisconnectNewRevisionRequest.AddJsonBody(documentModelConnect);
            var resultConnectAndDisconnectUpdateNewRevision = ExecuteRequest<Document>(connectAndDisconnectNewRevisionRequest, $"Connect and disconnect object to the new revision", true);
            // If relinking fails, null is returned even though the revision already exists and has
            // been updated on the server.
            if (resultConnectAndDisconnectUpdateNewRevision == null)
            {
                return null;
            }

            return resultUpdateNewRevision;
        }

        /// <summary>
        /// Sends file to FCS and returns the FCS ticket in order to fetch the FCS remote server.
        /// </summary>
        /// <param name="filePath">Local path on the computer.</param>
        /// <param name="documentPhId">3DSpce object ID</param>
        /// <returns></returns>
        private string SendFileToFCS(string filePath, string documentPhId = null)
        {
            // Create a file ticket for FCS
            // Use the resources service with a file ticket
            RestRequest request;
            // Without a document id the ticket is requested for a new file; with one, the URL
            // targets that document's files.
            if (string.IsNullOrEmpty(documentPhId))
            {
                request      = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/files/CheckinTicket"), Method.PUT);
            }
            else
            {
                request = new RestRequest(GetApiUrl($"/resources/v1/modeler/documents/{{docId}}/files/CheckinTicket"), Method.PUT);
                request.AddUrlSegment("docId", documentPhId);
            }
            AddSecurityContext(request);
            // 3DSpace authentication is done here
            var response = HttpApiClient.Execute(request);
            // The response goes to ExtractCSRFTokenFromResponse before the success check, so this
            // runs even when the ticket request fails.
            ExtractCSRFTokenFromResponse(response);
            LogQuery(request, response, string.IsNullOrEmpty(documentPhId) ? $"Get a FCS checking ticket to create new file": $"Get a FCS checking ticket to update already existing file");
            if (!response.IsSuccessful)
            {
                return null;
            }

            // Read file ticket
            var jsonTicket = JObject.Parse(response.Content);

            // Success can be obtained by json value. If it is set to false, it means that there was an unknown error
            var successValue = jsonTicket?["success"]?.ToObject<bool>();
            // successValue is a nullable bool, so only an explicit false aborts. A response
            // without a "success" key continues to the checks below.
            if (successValue == false)
            {
                return null;
            }

            // The FCS remote server URL is contained in the response of the first webservice call
            var dataElements = jsonTicket?["data"]?[0]?["dataelements"];
            // The upload details are read from data[0].dataelements of the ticket response.
            if(dataElements == null)
            {
                return null;
            }

            var fcsServerUrl = dataElements?["ticketURL"]?.ToString();
            var ticketParameterName = dataElements?["ticketparamname"]?.ToString();
            var fcsTicket = dataElements?["ticket"]?.ToString();

            // The upload needs all three values: the target URL, the form field name and the
            // ticket itself.
            if (string.IsNullOrEmpty(fcsServerUrl) || string.IsNullOrEmpty(ticketParameterName) || string.IsNullOrEmpty(fcsTicket))
            {
                return null;
            }

            var requestFcs = new RestRequest(fcsServerUrl, Method.POST);
            // Both timeouts are set to the maximum so large uploads are not cut off by the
            // client's default limits.
            requestFcs.Timeout = int.MaxValue;
            requestFcs.ReadWriteTimeout = int.MaxValue;

            requestFcs.AddHeader("Content-Type", "multipart/form-data");
            // The ticket is sent as a form field whose name is whatever the ticket response gave
            // in ticketparamname.
            requestFcs.AddParameter(ticketParameterName, fcsTicket);
            AddSecurityContext(requestFcs);
            // The file part is named after the file name and sent as raw bytes.
            requestFcs.AddFile(Path.GetFileName(filePath), filePath, "application/octet-stream");
            var responseFcs = HttpApiClient.Execute(requestFcs);
            LogQuery(requestFcs, responseFcs, "Push a new file in FCS");
            if (!responseFcs.IsSuccessful)
            {
                return null;
            }

            // The raw upload response body is returned unparsed and becomes the Receipt of the
            // document payload.
            return responseFcs.Content;
        }
    }
}
