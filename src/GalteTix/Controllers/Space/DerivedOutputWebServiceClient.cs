/*
 * Wraps the 3DSpace derived-output REST endpoints so a caller can fetch a derived output, create
 * one attached to a CAD object, replace one of its files, or delete one. Create and update both
 * build their file entry through CreateDerivedOutputFile. That method first uploads the local file
 * with StoreFileInFcs, which asks for a check-in ticket and then posts the file to the ticket URL.
 * It then computes an MD5 checksum of the same file. Failures the code checks for along this chain
 * come back as a null result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography;
using static GalteTix.Controllers.Space.CADDesignIntegrationApiClient;
using GalteTix.Models;
using GalteTix.Models.DerivedOutput;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;

namespace GalteTix.Controllers.Space
{
    /// <summary>
    /// URL building and request execution come from the base class, and the constructor passes its
    /// arguments straight through to it.
    /// </summary>
    public class DerivedOutputWebServiceClient : Abstract3DSpaceWebServiceClient
    {
        public DerivedOutputWebServiceClient(PlatformConnectionInfo platformConnectionInfo, string securityContext) : base(
            platformConnectionInfo, securityContext)
        {
        }

        /// <summary>
        /// Get derived output by ID
        /// </summary>
        /// <param name="phIdOfDerivedOutput"></param>
        /// <returns></returns>
        public DerivedOutputApiResponse GetDerivedOutputById(String phIdOfDerivedOutput)
        {
            // The physical ID is put into the path as given, and the $mask query parameter asks
            // for the AllDetails view of the derived output.
            var request = new RestRequest(GetApiUrl($"/resources/v1/modeler/dsdo/dsdo:DerivedOutputs/{phIdOfDerivedOutput}"),
                Method.GET);
            request.AddQueryParameter("$mask", "dsmvdo:DerivedOutputsMask.AllDetails");
            return ExecuteRequest<DerivedOutputApiResponse>(request, "Get derived output by ID", true);
        }

        /// <summary>
        /// Create derived output
        /// </summary>
        /// <param name="phIdOfObjectToAttach"></param>
        /// <param name="cadObjectType"></param>
        /// <param name="filepath"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public DerivedOutputApiResponse CreateDerivedOutput(String phIdOfObjectToAttach, CadObjectType cadObjectType, string filepath, DerivedOutputFormat format)
        {
            // The upload to FCS happens here, before the create request is sent, so the file is
            // already stored even if the POST below fails.
            var derivedOutputFile = CreateDerivedOutputFile(phIdOfObjectToAttach, filepath, cadObjectType, format);
            if (derivedOutputFile == null)
            {
                return null;
            }

            dynamic json = new ExpandoObject();
            // The referenced object's URI embeds the cadObjectType name through interpolation, so
            // a value named X with ID 42 gives "resources/v1/modeler/dsxcad/dsxcad:X/42".
            json.referencedObject = new
            {
                identifier = phIdOfObjectToAttach,
                applicationName = Enum.GetName(typeof(PlatformInternalCadObjectType), cadObjectType),
                applicationServiceName = "3DSpace",
                applicationURI = $"resources/v1/modeler/dsxcad/dsxcad:{cadObjectType}/{phIdOfObjectToAttach}"
            };
            // The body carries the file entry as a one-element list.
            json.derivedoutputfiles = new List<DerivedOutputFile>
            {
                derivedOutputFile
            };

            var request = new RestRequest(GetApiUrl("/resources/v1/modeler/dsdo/dsdo:DerivedOutputs"),
                Method.POST);
            request.AddQueryParameter("$mask", "dsmvdo:DerivedOutputsMask.Detailsds");
            request.AddJsonBody(json);
            return ExecuteRequest<DerivedOutputApiResponse>(request, "Create derived output", true);
        }

        /// <summary>
        /// Delete derived output file
        /// </summary>
        /// <param name="phIdOfDerivedOutput"></param>
        /// <param name="idOfDerivedOutputFile"></param>
        /// <returns></returns>
        public Boolean DeleteDerivedOutputFile(string phIdOfDerivedOutput, string idOfDerivedOutputFile)
        {
            var request = new RestRequest(
                GetApiUrl(
                    $"/resources/v1/modeler/dsdo/dsdo:DerivedOutputs/{phIdOfDerivedOutput}/dsdo:DerivedOutputFiles/{idOfDerivedOutputFile}"),
                Method.DELETE);
            // The raw response is used because only success matters here, not a parsed body.
            var response = ExecuteRequestRaw(request, "Delete derived output", true, true);
            // A missing response counts as a failed delete.
            return response != null ? response.IsSuccessful : false;
        }

        /// <summary>
        /// Update derived output
        /// </summary>
        /// <param name="phIdOfDerivedOutput"></param>
        /// <param name="idOfDerivedOutputFile"></param>
        /// <param name="filepath"></param>
        /// <param name="cadObjectType"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        public DerivedOutputApiResponse UpdateDerivedOutputFile(string phIdOfDerivedOutput, string idOfDerivedOutputFile, string filepath, CadObjectType cadObjectType, DerivedOutputFormat format)
        {
            // Unlike the create path, the derived output's own ID is passed here as the identifier
            // used when requesting the check-in ticket.
            var derivedOutputFile = CreateDerivedOutputFile(phIdOfDerivedOutput, filepath, cadObjectType, format);
            if (derivedOutputFile == null)
            {
                return null;
            }
            // The update body contains only the new file list, with no referencedObject.
            dynamic json = new
            {
                derivedoutputfiles = new List<DerivedOutputFile>
                {
                    derivedOutputFile
                }
            };

            // The Sync endpoint targets an existing file ID under the derived output, so the new
            // upload replaces that specific file.
            var request = new RestRequest(
                GetApiUrl(
                    $"/resources/v1/modeler/dsdo/dsdo:DerivedOutputs/{phIdOfDerivedOutput}/dsdo:DerivedOutputFiles/{idOfDerivedOutputFile}/Sync"),
                Method.POST);
            request.AddQueryParameter("$mask", "dsmvdo:DerivedOutputsMask.Detailsds");
            request.AddJsonBody(json);
            return ExecuteRequest<DerivedOutputApiResponse>(request, "Update derived output", true);
        }
        
        /// <summary>
        /// Create<br />
        /// Create a new derived output file<br />
        /// Fetch the file with App/Dassault_Systemes/File_Check-in_Service<br />
        /// Push the file in FCS 
        /// </summary>
        /// <param name="phIdOfObjectToAttach"></param>
        /// <param name="filePath"></param>
        /// <param name="cadObjectType"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        private DerivedOutputFile CreateDerivedOutputFile(string phIdOfObjectToAttach, string filePath, CadObjectType cadObjectType, DerivedOutputFormat format)
        {
            // Store the file in FCS and get its receipt
            string receiptOfCloudFile = StoreFileInFcs(phIdOfObjectToAttach, filePath, cadObjectType);
            // A null or empty receipt means the file was missing or one of the upload steps
            // failed.
            if (String.IsNullOrEmpty(receiptOfCloudFile))
            {
                return null;
            }

            string md5HashOfFile;
            // Any exception while opening or hashing the file yields null, even though the upload
            // has already succeeded.
            try 
            {
                using (var md5 = MD5.Create())
                {
                    using (var stream = File.OpenRead(filePath))
                    {
                        // ComputeHash returns 16 bytes, which BitConverter renders as "AB-CD-..."
                        // with dashes, so stripping dashes and lowercasing gives a 32-character
                        // lowercase hex string.
                        md5HashOfFile = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                    }
                }
            }
            catch
            {
                return null;
            }

            // Format is sent as the enum member's name, and Receipt is the body text returned by
            // the FCS upload.
            return new DerivedOutputFile
            {
                Filename = Path.GetFileName(filePath),
                Receipt = receiptOfCloudFile,
                Format = Enum.GetName(typeof(DerivedOutputFormat),format),
                Checksum = md5HashOfFile
            };
        }

        /// <summary>
        /// Store the file in FCS and return a receipt
        /// </summary>
        /// <param name="phIdOfObjectToAttach"></param>
        /// <param name="filePath"></param>
        /// <param name="cadObjectType"></param>
        /// <returns></returns>
        private String StoreFileInFcs(string phIdOfObjectToAttach, String filePath, CadObjectType cadObjectType)
        {
            // Checking the file first means no ticket is requested for a path that does not exist.
            if (!File.Exists(filePath))
            {
                return null;
            }

            dynamic json = new ExpandoObject();
            // Each ticket is requested for exactly one file, which matches the single AddFile call
            // below.
            json.fileCount = "1";
            json.referencedObject = new
            {
                identifier = phIdOfObjectToAttach,
                relativePath = $"dsxcad:{cadObjectType}"
            };

            var request = new RestRequest(GetApiUrl("/resources/v1/modeler/dsdo/CheckinTicket"),
                Method.POST);
            request.AddJsonBody(json);
            var response = ExecuteRequestRaw(request, $"Get a checking ticket for derived output object", true, true);
            if (!response.IsSuccessful)
            {
                return null;
            }

            // The ticket URL and the ticket are read from data.dataelements with null-conditional
            // access, so a missing key produces null and is rejected by the check below rather
            // than throwing.
            JObject ticketJson = JObject.Parse(response.Content);
            var ticketUrl = ticketJson?["data"]?["dataelements"]?["ticketURL"]?.ToString();
            var ticketParameterName = "__fcs__jobTicket";
            var ticket = ticketJson?["data"]?["dataelements"]?["ticket"]?.ToString();

            if (String.IsNullOrEmpty(ticketUrl) || String.IsNullOrEmpty(ticketParameterName) || String.IsNullOrEmpty(ticket))
            {
                return null;
            }

            // Both timeouts are set to int.MaxValue so that long uploads of large files are not
            // cut off by the default limits.
            var fcsRequest = new RestRequest(ticketUrl, Method.POST)
            {
                Timeout = int.MaxValue,
                ReadWriteTimeout = int.MaxValue
            };
            fcsRequest.AddHeader("Content-Type", "multipart/form-data");
            // The ticket travels as a form field alongside the file in the same multipart POST to
            // the ticket URL.
            fcsRequest.AddParameter(ticketParameterName,ticket);
            // The file's own name is used as its form-field name, and the content is sent as
            // application/octet-stream.
            fcsRequest.AddFile(Path.GetFileName(filePath),filePath, "application/octet-stream");
            var fcsResponse = ExecuteRequestRaw(fcsRequest, $"Push a new derived output file ( {Path.GetFileName(filePath)} ) in FCS", true, true);
            if (!fcsResponse.IsSuccessful)
            {
                return null;
            }

            // The whole response body is returned unparsed and becomes the Receipt in the derived
            // output file entry.
            return fcsResponse.Content;
        }
    }
}
