// Stand-in for the 3DEXPERIENCE platform: 3DSpace documents and lifecycle (public dslc and private APIs),
// acting on the store of Space.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    public partial class PlatformStandIn
    {
        private static readonly Dictionary<string, string[]> Transitions = new Dictionary<string, string[]>
        {
            ["PRIVATE"] = new[] { "IN_WORK" },
            ["IN_WORK"] = new[] { "PRIVATE", "FROZEN" },
            ["FROZEN"] = new[] { "IN_WORK", "RELEASED" },
            ["RELEASED"] = new[] { "OBSOLETE" },
            ["OBSOLETE"] = new string[0]
        };

        /// <summary>
        /// Documents, dslc and the private lifecycle API; false when the path is none of them.
        /// </summary>
        private bool HandleDocumentsAndLifecycle(Call call, string path)
        {
            var operation = path.Substring(path.LastIndexOf('/') + 1);
            if (path.StartsWith("/resources/v1/modeler/documents"))
            {
                HandleDocuments(call, path.Substring("/resources/v1/modeler/documents".Length));
            }
            else if (path == "/resources/v1/modeler/dslc/version/create")
            {
                Results(call, "data", entry => (string)(entry["physicalId"] ?? entry["id"]), (entry, stored) => Result(NewVersion(stored, NextRevision(stored.Revision), null)));
            }
            else if (path == "/resources/v1/modeler/dslc/reservation/" + operation)
            {
                Results(call, "data", entry => (string)entry["physicalId"], (entry, stored) => Reserve(call, stored, operation == "reserve"));
            }
            else if (path == "/resources/v1/collabServices/reservation/op/" + operation)
            {
                Results(call, "urls", entry => ((string)entry).Replace("model//", ""), (entry, stored) => Reserve(call, stored, operation == "reserve"));
            }
            else if (path == "/resources/v1/modeler/dslc/maturity/getNextStates")
            {
                Results(call, "data", entry => (string)entry["physicalId"], (entry, stored) => Result(stored, new JProperty("nextStates", Transitions[stored.State])));
            }
            else if (path == "/resources/v1/modeler/dslc/maturity/changeState" || path == "/resources/lifecycle/maturity/promote")
            {
                Results(call, "data", entry => (string)(entry["physicalId"] ?? entry["objectId"]), (entry, stored) => ChangeState(stored, (string)(entry["nextState"] ?? entry["targetState"])));
            }
            else if (path == "/resources/lifecycle/maturity/getStateGraph")
            {
                Results(call, "data", entry => (string)entry["input"], (entry, stored) => new JObject
                {
                    ["id"] = stored.Id,
                    ["current"] = stored.State,
                    ["states"] = new JArray(Transitions.Select(state => new JObject { ["name"] = state.Key, ["nextStates"] = new JArray(state.Value) }))
                });
            }
            else if (path == "/resources/v1/dslc/versiongraph")
            {
                var versions = call.Body["graphRequests"].SelectMany(request => objects.Values
                    .Where(stored => stored.Family == Find((string)request["physicalid"]).Family)
                    .OrderBy(stored => stored.Revision)
                    .Select(stored => Result(stored, Attributes(stored, request["attributes"]))));
                call.Json(new JObject { ["results"] = new JArray(versions) });
            }
            else if (path == "/resources/lifecycle/revise/prepare_revise" || path == "/resources/lifecycle/newbranch/prepare_newbranch")
            {
                Results(call, "data", entry => (string)entry["input"], (entry, stored) => Result(stored, Attributes(stored, call.Body["attributes"])));
            }
            else if (path == "/resources/lifecycle/revise/major")
            {
                Results(call, "data", entry => (string)entry["objectId"], (entry, stored) =>
                    Result(NewVersion(stored, NextRevision(stored.Revision), entry["attributes"])));
            }
            else if (path == "/resources/lifecycle/newbranch/execute_newbranch")
            {
                Results(call, "data", entry => (string)entry["objectId"], (entry, stored) =>
                    Result(NewVersion(stored, stored.Revision + ".1", entry["attributes"])));
            }
            else if (path == "/resources/lifecycle/duplicate/structure")
            {
                var prefix = (string)call.Body["options"]?.FirstOrDefault(option => (string)option["option"] == "prefix")?["value"] ?? "";
                Results(call, "data", entry => (string)entry["input"], (entry, stored) => Result(Duplicate(stored, prefix, null)));
            }
            else
            {
                return false;
            }
            return true;
        }

        #region Documents

        private void HandleDocuments(Call call, string path)
        {
            if (path.EndsWith("/files/CheckinTicket"))
            {
                var ticket = new JObject { ["ticketURL"] = BaseUrl + "/fcs/checkin", ["ticketparamname"] = FcsTicketField, ["ticket"] = NewCheckinTicket() };
                call.Json(new JObject { ["success"] = true, ["data"] = new JArray { new JObject { ["dataelements"] = ticket } } });
            }
            else if (path == "" && call.Method == "POST")
            {
                Documents(call, call.Body["data"].Select(entry => entry["id"] == null ? CreateDocument(call, entry) : ConnectParents(entry)));
            }
            else if (path.StartsWith("/parentId/"))
            {
                Documents(call, objects.Values.Where(stored => stored.Parents.Contains(path.Substring("/parentId/".Length))));
            }
            else if (call.Method == "PUT")
            {
                var document = Find(path.Substring(1), "Document");
                var entry = call.Body["data"][0];
                foreach (var request in entry["relateddata"]?["files"] ?? new JArray())
                {
                    var file = document.Files.Find(existing => existing.Id == (string)request["id"])
                        ?? throw new StandInException(404, $"File {request["id"]} not found in {document.Id}");
                    file.Content = TakeReceipt(entry["dataelements"], null).Content;
                    file.Name = (string)request["dataelements"]?["title"] ?? file.Name;
                    file.Version++;
                }
                Modify(document, entry["dataelements"]);
                Documents(call, new[] { document });
            }
            else
            {
                Documents(call, new[] { Find(path.Substring(1), "Document") });
            }
        }

        private StoredObject CreateDocument(Call call, JToken entry)
        {
            var elements = entry["dataelements"];
            var parentId = (string)elements?["parentId"];
            if (parentId != null)
            {
                Find(parentId);
            }
            var files = (entry["relateddata"]?["files"] ?? new JArray()).Select(request =>
            {
                var file = TakeReceipt(elements, null);
                file.Id = NewId("FILE-");
                file.Name = (string)request["dataelements"]?["title"] ?? file.Name;
                return file;
            }).ToList();
            var document = Create(call, "Document", elements);
            document.Files = files;
            document.Parents = parentId == null ? new List<string>() : new List<string> { parentId };
            return document;
        }

        private StoredObject ConnectParents(JToken entry)
        {
            var document = Find((string)entry["id"], "Document");
            foreach (var parent in entry["relateddata"]?["parents"] ?? new JArray())
            {
                var parentId = Find((string)parent["id"]).Id;
                document.Parents.Remove(parentId);
                if ((string)parent["updateAction"] == "CONNECT")
                {
                    document.Parents.Add(parentId);
                }
            }
            return document;
        }

        private static void Documents(Call call, IEnumerable<StoredObject> documents) => call.Json(new JObject
        {
            ["success"] = true,
            ["data"] = new JArray(documents.ToList().Select(document => new JObject
            {
                ["id"] = document.Id,
                ["type"] = document.Type,
                ["dataelements"] = new JObject
                {
                    ["title"] = document.Title,
                    ["description"] = document.Description,
                    ["revision"] = document.Revision,
                    ["state"] = document.State
                },
                ["relateddata"] = new JObject
                {
                    ["files"] = new JArray(document.Files.Select(file => new JObject
                    {
                        ["id"] = file.Id,
                        ["dataelements"] = new JObject { ["title"] = file.Name, ["version"] = file.Version.ToString() }
                    })),
                    ["parents"] = new JArray(document.Parents.Select(parent => new JObject { ["id"] = parent }))
                }
            }))
        });

        #endregion

        #region Lifecycle

        /// <summary>
        /// Answer {"results": [...]}, an entry for each object named in the body's list; an error entry for those that fail.
        /// </summary>
        private void Results(Call call, string listName, Func<JToken, string> idOf, Func<JToken, StoredObject, JObject> operation)
        {
            var results = new JArray();
            foreach (var entry in call.Body[listName] ?? new JArray())
            {
                try
                {
                    results.Add(operation(entry, Find(idOf(entry))));
                }
                catch (StandInException error)
                {
                    results.Add(new JObject { ["id"] = idOf(entry), ["errors"] = new JArray { new JObject { ["message"] = error.Message } } });
                }
            }
            call.Json(new JObject { ["results"] = results });
        }

        private static JObject Result(StoredObject stored, params object[] more)
        {
            var result = new JObject
            {
                ["id"] = stored.Id,
                ["title"] = stored.Title,
                ["revision"] = stored.Revision,
                ["state"] = stored.State,
                ["reservedBy"] = stored.ReservedBy
            };
            foreach (var property in more)
            {
                result.Add(property);
            }
            return result;
        }

        private static JProperty Attributes(StoredObject stored, JToken names)
        {
            var values = new Dictionary<string, string>
            {
                ["name"] = stored.Name,
                ["attribute[PLMEntity.V_Name]"] = stored.Name,
                ["Title"] = stored.Title,
                ["revision"] = stored.Revision,
                ["owner"] = stored.Owner,
                ["type"] = stored.Type,
                ["displayType"] = stored.Type,
                ["current"] = stored.State,
                ["reserved"] = stored.ReservedBy == null ? "false" : "true",
                ["reservedby"] = stored.ReservedBy ?? "",
                ["organization"] = stored.Organization,
                ["project"] = stored.Collabspace,
                ["PLMReference.V_versionComment"] = stored.VersionComment ?? "",
                ["attribute[PLMReference.V_versionComment]"] = stored.VersionComment ?? "",
                ["XCADRepExtension.V_CADFileOrigin"] = stored.CadOrigin ?? ""
            };
            return new JProperty("attributes", new JObject(names.Values<string>().Where(values.ContainsKey).Select(name => new JProperty(name, values[name]))));
        }

        private JObject Reserve(Call call, StoredObject stored, bool reserve)
        {
            if (stored.ReservedBy != null && stored.ReservedBy != call.User.Login)
            {
                throw new StandInException(409, $"Object {stored.Id} is reserved by {stored.ReservedBy}");
            }
            stored.ReservedBy = reserve ? call.User.Login : null;
            return Result(stored);
        }

        private static JObject ChangeState(StoredObject stored, string nextState)
        {
            if (!Transitions[stored.State].Contains(nextState))
            {
                throw new StandInException(409, $"Transition from {stored.State} to {nextState} is not allowed");
            }
            stored.State = nextState;
            return Result(stored);
        }

        private static string NextRevision(string revision) => revision.Substring(0, revision.Length - 1) + (char)(revision[revision.Length - 1] + 1);

        /// <summary>
        /// A new version of the object, in its family: a new id, the given revision, the same title and copies of its files.
        /// </summary>
        private StoredObject NewVersion(StoredObject stored, string revision, JToken attributes)
        {
            var version = Duplicate(stored, "", stored.Family);
            version.Revision = revision;
            version.Name = (string)attributes?["PLMEntity.V_Name"] ?? stored.Name;
            version.VersionComment = (string)attributes?["PLMReference.V_versionComment"];
            return version;
        }

        private StoredObject Duplicate(StoredObject stored, string prefix, string family)
        {
            var copy = stored.Copy();
            copy.Id = NewId("");
            copy.Family = family ?? copy.Id;
            copy.Revision = "A";
            copy.State = "IN_WORK";
            copy.ReservedBy = null;
            copy.Title = prefix + stored.Title;
            copy.Files = stored.Files.Select(file => new StoredFile { Id = NewId("FILE-"), Name = file.Name, Format = file.Format, Content = file.Content }).ToList();
            copy.Parents = new List<string>();
            copy.Links = new List<JToken>(stored.Links);
            Modify(copy, null);
            objects[copy.Id] = copy;
            foreach (var instance in objects.Values.Where(child => child.ParentId == stored.Id).ToList())
            {
                Duplicate(instance, "", null).ParentId = copy.Id;
            }
            return copy;
        }

        #endregion
    }
}
