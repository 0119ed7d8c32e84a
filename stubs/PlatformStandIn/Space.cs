// Stand-in for the 3DEXPERIENCE platform: 3DSpace under /3dspace and the file servers (FCS) under /fcs,
// acting on one in-memory store (see PlatformStandIn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    /// <summary>
    /// An object of the store: engineering item or instance, CAD file, derived output or document.
    /// </summary>
    internal class StoredObject
    {
        public string Id;
        public string Type;
        public string Name;
        public string Title;
        public string Description;
        public string Revision = "A";
        public string State = "IN_WORK";
        public string Owner;
        public string Organization;
        public string Collabspace;
        public string Cestamp;
        public string Created;
        public string Modified;
        public string ParentId;
        public JToken ReferencedObject;
        public string CadType;
        public string CadOrigin;
        public StoredFile File;
        public List<JToken> Links = new List<JToken>();
        public List<StoredFile> Files = new List<StoredFile>();
        public List<string> Parents = new List<string>();
        public string Family;
        public string ReservedBy;
        public string VersionComment;

        public StoredObject Copy() => (StoredObject)MemberwiseClone();
    }

    /// <summary>
    /// A file stored by FCS.
    /// </summary>
    internal class StoredFile
    {
        public string Id;
        public string Name;
        public string Format;
        public int Version = 1;
        public byte[] Content;

        public string Md5 => string.Concat(MD5.Create().ComputeHash(Content).Select(b => b.ToString("x2")));
    }

    public partial class PlatformStandIn
    {
        private const string FcsTicketField = "__fcs__jobTicket";
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly Dictionary<string, StoredObject> objects = new Dictionary<string, StoredObject>();
        private readonly HashSet<string> checkinTickets = new HashSet<string>();
        private readonly Dictionary<string, StoredFile> receipts = new Dictionary<string, StoredFile>();
        private readonly Dictionary<string, StoredFile> downloadTickets = new Dictionary<string, StoredFile>();

        private void HandleSpace(Call call)
        {
            var path = call.Path.Substring("/3dspace".Length);
            if (call.Context.Request.QueryString.GetValues("tenant")?.Any(tenant => tenant != Tenant) == true)
            {
                throw new StandInException(403, "Unknown tenant " + call.Query("tenant"));
            }
            Match match;
            if (path == "/resources/v1/application/CSRF")
            {
                call.Json(new JObject { ["success"] = true, ["csrf"] = new JObject { ["name"] = "ENO_CSRF_TOKEN", ["value"] = NewId("ENO-") } });
            }
            else if (path == "/ticket/get")
            {
                call.Json(new JObject { ["ticket"] = NewId("LTK-") });
            }
            else if ((match = Regex.Match(path, "^/resources/modeler/pno/person(/(?<login>[^/]+))?$")).Success)
            {
                GetPerson(call, match.Groups["login"].Success ? match.Groups["login"].Value : call.User.Login);
            }
            else if (path == "/resources/v1/modeler/dseng/invoke/dseng:detachEngInstances")
            {
                foreach (var id in call.Body.Values<string>())
                {
                    objects.Remove(Find(id, "VPMInstance").Id);
                }
                call.Json(new JObject { ["success"] = true });
            }
            else if ((match = Regex.Match(path, "^/resources/v1/modeler/dseng/dseng:EngItem(/(?<id>[^/]+))?(?<instances>/dseng:EngInstance(/(?<iid>[^/]+))?)?$")).Success)
            {
                HandleEngineering(call, match.Groups["id"].Value, match.Groups["instances"].Success, match.Groups["iid"].Value);
            }
            else if (path == "/resources/v1/modeler/dsxcad/CheckinTicket")
            {
                call.Json(new JObject { ["ticketURL"] = BaseUrl + "/fcs/checkin", ["jobticket"] = FcsTicketField, ["tickets"] = new JArray { NewCheckinTicket() } });
            }
            else if ((match = Regex.Match(path, "^/resources/v1/modeler/dsxcad/(?<type>dsxcad:[^/]+)(/(?<id>[^/]+)(?<action>/.+)?)?$")).Success)
            {
                HandleCad(call, match.Groups["type"].Value, match.Groups["id"].Value, match.Groups["action"].Value);
            }
            else if (path == "/resources/v1/modeler/dsdo/CheckinTicket")
            {
                call.Json(new JObject { ["data"] = new JObject { ["dataelements"] = new JObject { ["ticketURL"] = BaseUrl + "/fcs/checkin", ["ticket"] = NewCheckinTicket() } } });
            }
            else if ((match = Regex.Match(path, "^/resources/v1/modeler/dsdo/dsdo:DerivedOutputs(/(?<id>[^/]+))?(/dsdo:DerivedOutputFiles/(?<fid>[^/]+)(?<sync>/Sync)?)?$")).Success)
            {
                HandleDerivedOutput(call, match.Groups["id"].Value, match.Groups["fid"].Value, match.Groups["sync"].Success);
            }
            else if (!HandleDocumentsAndLifecycle(call, path))
            {
                throw new StandInException(404, "Unknown resource " + call.Path);
            }
        }

        #region People

        private void GetPerson(Call call, string login)
        {
            if (!users.TryGetValue(login, out var user))
            {
                throw new StandInException(404, "Unknown person " + login);
            }
            var fields = new JObject
            {
                ["firstname"] = user.FirstName,
                ["lastname"] = user.LastName,
                ["email"] = user.Email,
                ["isactive"] = true,
                ["company"] = user.Organization,
                ["preferredcredentials"] = new JObject
                {
                    ["role"] = new JObject { ["name"] = user.Role },
                    ["organization"] = new JObject { ["name"] = user.Organization },
                    ["collabspace"] = new JObject { ["name"] = user.Collabspace }
                }
            };
            var person = new JObject { ["id"] = user.Login, ["name"] = user.Login };
            foreach (var field in call.Context.Request.QueryString.GetValues("select") ?? new string[0])
            {
                if (fields[field] != null)
                {
                    person[field] = fields[field];
                }
            }
            call.Json(person);
        }

        #endregion

        #region Store

        private StoredObject Find(string id, string type = null)
        {
            if (id == null || !objects.TryGetValue(id, out var found) || (type != null && found.Type != type))
            {
                throw new StandInException(404, $"Object {id} of type {type ?? "any"} not found");
            }
            return found;
        }

        private StoredObject Create(Call call, string type, JToken attributes)
        {
            var context = (call.Context.Request.Headers["SecurityContext"] ?? "").Replace("ctx::", "").Split('.');
            var created = new StoredObject
            {
                Id = NewId(""),
                Type = type,
                Name = NewId(type.Substring(type.IndexOf(':') + 1).ToLowerInvariant() + "-"),
                Owner = call.User.Login,
                Organization = context.Length == 3 ? context[1] : call.User.Organization,
                Collabspace = context.Length == 3 ? context[2] : call.User.Collabspace,
                Created = DateTime.UtcNow.ToString("o")
            };
            created.Family = created.Id;
            Modify(created, attributes);
            objects[created.Id] = created;
            return created;
        }

        private void Modify(StoredObject modified, JToken attributes)
        {
            modified.Title = (string)attributes?["title"] ?? modified.Title;
            modified.Description = (string)attributes?["description"] ?? modified.Description;
            modified.Cestamp = NewId("CE-");
            modified.Modified = DateTime.UtcNow.ToString("o");
        }

        private JObject Member(StoredObject stored)
        {
            var member = new JObject
            {
                ["id"] = stored.Id,
                ["name"] = stored.Name,
                ["title"] = stored.Title,
                ["description"] = stored.Description,
                ["type"] = stored.Type,
                ["revision"] = stored.Revision,
                ["state"] = stored.State,
                ["owner"] = stored.Owner,
                ["organization"] = stored.Organization,
                ["collabspace"] = stored.Collabspace,
                ["cestamp"] = stored.Cestamp,
                ["created"] = stored.Created,
                ["modified"] = stored.Modified
            };
            if (stored.ReferencedObject != null)
            {
                member["referencedObject"] = stored.ReferencedObject;
            }
            if (stored.File != null)
            {
                member["cadtype"] = stored.CadType;
                member["dsxcad:xCADAttributes"] = new JObject { ["cadorigin"] = stored.CadOrigin };
                member["dsxcad:AuthoringFile"] = new JObject { ["filename"] = stored.File.Name, ["MD5"] = stored.File.Md5 };
                member["relatedData"] = new JObject { ["member"] = new JArray(stored.Links.Select(link => new JObject
                {
                    ["cadlinktype"] = link["cadlinktype"],
                    ["referencedObject"] = new JObject { ["source"] = link["source"], ["type"] = link["type"], ["id"] = link["ID"], ["relativePath"] = link["relativePath"] }
                })) };
            }
            if (stored.Type == "dsdo:DerivedOutputs")
            {
                member["derivedoutputfiles"] = new JArray(stored.Files.Select(file => new JObject
                {
                    ["id"] = file.Id, ["filename"] = file.Name, ["format"] = file.Format, ["checksum"] = file.Md5
                }));
            }
            return member;
        }

        private static JObject Members(IEnumerable<JObject> members)
        {
            var list = new JArray(members);
            return new JObject { ["totalItems"] = list.Count, ["member"] = list };
        }

        private JObject Members(params StoredObject[] stored) => Members(stored.Select(Member));

        private IEnumerable<StoredObject> Search(string type, string text) => objects.Values.Where(stored => stored.Type == type
            && (string.IsNullOrEmpty(text) || text == "*" || (stored.Title ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0));

        #endregion

        #region Engineering

        private void HandleEngineering(Call call, string id, bool instances, string instanceId)
        {
            if (id == "" && call.Method == "POST")
            {
                call.Json(Members(call.Body["items"].Select(item => Member(Create(call, "VPMReference", item["attributes"])))));
            }
            else if (id == "search")
            {
                call.Json(Members(Search("VPMReference", call.Query("$searchStr")).Select(Member)));
            }
            else if (!instances)
            {
                var item = Find(id, "VPMReference");
                if (call.Method == "PATCH")
                {
                    Modify(item, call.Body);
                }
                else if (call.Method == "DELETE")
                {
                    objects.Remove(id);
                    objects.Values.Where(child => child.ParentId == id).ToList().ForEach(child => objects.Remove(child.Id));
                }
                call.Json(Members(item));
            }
            else if (instanceId == "" && call.Method == "POST")
            {
                Find(id, "VPMReference");
                call.Json(Members(call.Body["instances"].Select(request =>
                {
                    var instance = Create(call, "VPMInstance", request["attributes"]);
                    instance.ParentId = id;
                    instance.ReferencedObject = request["referencedObject"];
                    return Member(instance);
                })));
            }
            else if (instanceId == "")
            {
                Find(id, "VPMReference");
                call.Json(Members(objects.Values.Where(child => child.ParentId == id).Select(Member)));
            }
            else
            {
                var instance = Find(instanceId, "VPMInstance");
                if (instance.ParentId != id)
                {
                    throw new StandInException(404, $"Instance {instanceId} is not under {id}");
                }
                if (call.Method == "PATCH")
                {
                    Modify(instance, call.Body);
                }
                call.Json(Members(instance));
            }
        }

        #endregion

        #region CAD design integration

        private void HandleCad(Call call, string type, string id, string action)
        {
            if (id == "" && call.Method == "POST")
            {
                call.Json(Members(call.Body["items"].Select(request =>
                {
                    var attributes = request["attributes"];
                    var file = TakeReceipt(attributes["dsxcad:AuthoringFile"], "MD5");
                    var created = Create(call, type, attributes);
                    created.File = file;
                    created.CadType = (string)attributes["cadtype"];
                    created.CadOrigin = (string)attributes["dsxcad:xCADAttributes"]?["cadorigin"];
                    return Member(created);
                })));
                return;
            }
            if (id == "Search")
            {
                var skip = int.Parse(call.Query("$skip") ?? "0");
                var top = int.Parse(call.Query("$top") ?? "50");
                call.Json(Members(Search(type, call.Query("$searchStr")).Skip(skip).Take(top).Select(Member)));
                return;
            }
            var cad = Find(id, type);
            switch (call.Method + " " + action)
            {
                case "GET ":
                    break;
                case "PUT ":
                case "POST /Modify":
                    if ((string)call.Body["cestamp"] != cad.Cestamp)
                    {
                        throw new StandInException(409, "The object was modified since cestamp " + call.Body["cestamp"]);
                    }
                    if (call.Body["dsxcad:AuthoringFile"] != null)
                    {
                        cad.File = TakeReceipt(call.Body["dsxcad:AuthoringFile"], "MD5");
                    }
                    Modify(cad, call.Body);
                    break;
                case "DELETE ":
                    objects.Remove(id);
                    break;
                case "POST /Attach":
                    Find((string)call.Body["ID"], (string)call.Body["type"] == "dseng:EngItem" ? "VPMReference" : null);
                    cad.Links.Add(call.Body);
                    break;
                case "POST /Detach":
                    if (cad.Links.RemoveAll(link => (string)link["ID"] == (string)call.Body["ID"]) == 0)
                    {
                        throw new StandInException(404, $"{call.Body["ID"]} is not linked with {id}");
                    }
                    break;
                case "POST /dsxcad:AuthoringFile/DownloadTicket":
                    var ticket = NewId("DL-");
                    downloadTickets[ticket] = cad.File;
                    call.Json(new JObject { ["ticketURL"] = BaseUrl + "/fcs/checkout", ["jobticket"] = FcsTicketField, ["ticket"] = ticket, ["filename"] = cad.File.Name });
                    return;
                default:
                    throw new StandInException(404, "Unknown resource " + call.Path);
            }
            call.Json(Members(cad));
        }

        #endregion

        #region Derived outputs

        private void HandleDerivedOutput(Call call, string id, string fileId, bool sync)
        {
            if (id == "" && call.Method == "POST")
            {
                var referenced = call.Body["referencedObject"];
                Find((string)referenced?["identifier"]);
                var created = Create(call, "dsdo:DerivedOutputs", null);
                created.ReferencedObject = referenced;
                created.Files = call.Body["derivedoutputfiles"].Select(request => NewDerivedOutputFile(request, NewId("DOF-"))).ToList();
                call.Json(Members(created));
                return;
            }
            var derivedOutput = Find(id, "dsdo:DerivedOutputs");
            if (fileId != "")
            {
                var index = derivedOutput.Files.FindIndex(file => file.Id == fileId);
                if (index < 0)
                {
                    throw new StandInException(404, $"File {fileId} not found in {id}");
                }
                if (sync && call.Method == "POST")
                {
                    derivedOutput.Files[index] = NewDerivedOutputFile(call.Body["derivedoutputfiles"][0], fileId);
                }
                else if (call.Method == "DELETE")
                {
                    derivedOutput.Files.RemoveAt(index);
                }
                Modify(derivedOutput, null);
            }
            call.Json(Members(derivedOutput));
        }

        private StoredFile NewDerivedOutputFile(JToken request, string fileId)
        {
            var file = TakeReceipt(request, "checksum");
            file.Id = fileId;
            file.Format = (string)request["format"];
            return file;
        }

        #endregion

        #region FCS

        private string NewCheckinTicket()
        {
            var ticket = NewId("CI-");
            checkinTickets.Add(ticket);
            return ticket;
        }

        /// <summary>
        /// The file that FCS stored under the receipt of the request, whose checksum, when the field is given, must match its bytes.
        /// </summary>
        private StoredFile TakeReceipt(JToken request, string checksumField)
        {
            if (!receipts.TryGetValue((string)request?["receipt"] ?? "", out var stored))
            {
                throw new StandInException(400, "Unknown FCS receipt");
            }
            if (checksumField != null && !string.Equals((string)request[checksumField], stored.Md5, StringComparison.OrdinalIgnoreCase))
            {
                throw new StandInException(400, $"{checksumField} doesn't match the stored file");
            }
            return new StoredFile { Name = (string)request["filename"] ?? stored.Name, Content = stored.Content };
        }

        private void HandleFcs(Call call)
        {
            if (call.Path == "/fcs/checkout")
            {
                if (!downloadTickets.TryGetValue(call.Query(FcsTicketField) ?? "", out var file))
                {
                    throw new StandInException(404, "Unknown download ticket");
                }
                downloadTickets.Remove(call.Query(FcsTicketField));
                call.Reply(200, "application/octet-stream", file.Content);
                return;
            }
            var body = Latin1.GetString(call.RawBody());
            string ticket = null;
            StoredFile received = null;
            foreach (var part in body.Split(new[] { body.Substring(0, Math.Max(body.IndexOf("\r\n"), 0)) }, StringSplitOptions.None))
            {
                var split = part.IndexOf("\r\n\r\n");
                if (split < 0)
                {
                    continue;
                }
                var headers = part.Substring(0, split);
                var content = part.Substring(split + 4, part.Length - split - 6);
                var fileName = Regex.Match(headers, "filename=\"([^\"]*)\"");
                if (fileName.Success)
                {
                    received = new StoredFile { Name = fileName.Groups[1].Value, Content = Latin1.GetBytes(content) };
                }
                else if (Regex.Match(headers, "; name=\"([^\"]*)\"").Groups[1].Value == FcsTicketField)
                {
                    ticket = content;
                }
            }
            if (call.Path != "/fcs/checkin" || ticket == null || !checkinTickets.Remove(ticket) || received == null)
            {
                throw new StandInException(400, "FCS check-in needs a valid ticket and a file");
            }
            var receipt = NewId("RCPT-");
            receipts[receipt] = received;
            call.Reply(200, "text/plain", Encoding.UTF8.GetBytes(receipt));
        }

        #endregion
    }
}
