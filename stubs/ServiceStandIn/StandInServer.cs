// Stand-in for the AI service (projects, datasets, dataset listing, signed URLs), the blob storage its signed URLs
// name, and the study service (projects, studies, key unwrap, upload status, on-demand requests, dataset metadata):
// an HttpListener on 127.0.0.1 keeping its state in memory and the blobs in a folder.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed partial class StandInServer : IDisposable
    {
        private const string StudyKeyVersion = "1";
        private const string AdminPath = "console/v2/api/admin/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _sync = new object();
        private readonly byte[] _signingSecret = new byte[32];
        private readonly RSACryptoServiceProvider _studyKey = new RSACryptoServiceProvider(2048);
        private readonly DateTime _started = DateTime.UtcNow;
        private readonly string _user;
        private readonly string _userId = Guid.NewGuid().ToString();

        private readonly List<JObject> _tenants = new List<JObject>();
        private readonly List<JObject> _aifProjects = new List<JObject>();
        private readonly List<JObject> _tmProjects = new List<JObject>();
        private readonly List<JObject> _datasets = new List<JObject>();
        private readonly List<JObject> _studies = new List<JObject>();
        private readonly List<JObject> _uploadRequests = new List<JObject>();
        private readonly Dictionary<string, JObject> _metadata = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);

        public StandInServer(int port, string organization, IEnumerable<string> tenants, IEnumerable<string> projects,
            string user = null, string dataFolder = null)
        {
            BaseUrl = $"http://127.0.0.1:{port}/";
            Organization = organization;
            _user = user;
            DataFolder = Path.GetFullPath(dataFolder ?? Path.Combine(Path.GetTempPath(), "ServiceStandIn", Guid.NewGuid().ToString("N")));
            Directory.CreateDirectory(DataFolder);
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(_signingSecret);
            }

            foreach (var tenantName in tenants)
            {
                var tenantId = Guid.NewGuid().ToString();
                _tenants.Add(new JObject { ["id"] = tenantId, ["name"] = tenantName });
                foreach (var projectName in projects)
                {
                    _aifProjects.Add(new JObject
                    {
                        ["id"] = Guid.NewGuid().ToString(), ["name"] = projectName, ["description"] = null,
                        ["tenantId"] = tenantId, ["organizationId"] = OrganizationId, ["accountId"] = OrganizationId,
                        ["createdBy"] = _userId, ["modifiedBy"] = _userId, ["createdOn"] = _started, ["modifiedOn"] = _started,
                        ["activePipelines"] = 0, ["deployedPackages"] = 0
                    });
                    _tmProjects.Add(new JObject
                    {
                        ["id"] = Guid.NewGuid().ToString(), ["name"] = projectName, ["description"] = null, ["tenantId"] = tenantId,
                        ["isDefault"] = !_tmProjects.Any(p => Same(p["tenantId"], tenantId)), ["isArchived"] = false,
                        ["createdAt"] = _started, ["createdBy"] = _user, ["deactivatedAt"] = null, ["deactivatedBy"] = null,
                        ["configurationTimestamp"] = null, ["userAmount"] = 0, ["isQueueConfigured"] = false,
                        ["isVocabularyLoaded"] = false
                    });
                }
            }
        }

        public string BaseUrl { get; }

        public string Organization { get; }

        public string OrganizationId { get; } = Guid.NewGuid().ToString();

        public string DataFolder { get; }

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(context));
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                var body = new MemoryStream();
                await request.InputStream.CopyToAsync(body).ConfigureAwait(false);
                lock (_sync)
                {
                    reply = Route(request, body.ToArray());
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is ArgumentException ||
                                       ex is InvalidCastException || ex is NullReferenceException)
            {
                reply = Error(400, "Bad request: " + ex.Message);
            }
            catch (Exception ex)
            {
                reply = Error(500, ex.Message);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.RawUrl} -> {reply.Status}");
            var bytes = reply.Bytes ?? (reply.Json != null ? Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Json)) : new byte[0]);
            var response = context.Response;
            response.StatusCode = reply.Status;
            if (reply.Location != null)
            {
                response.RedirectLocation = reply.Location;
            }

            response.ContentType = reply.Bytes != null ? "application/octet-stream" : "application/json";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            response.Close();
        }

        /// <summary>
        /// A path reads [organization/[tenant/]]service_/rest; API calls need a bearer token, blob calls a signature.
        /// </summary>
        private Reply Route(HttpListenerRequest request, byte[] body)
        {
            var segments = request.RawUrl.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();
            var at = Array.FindIndex(segments, s => s.EndsWith("_"));
            if (at < 0 || at > 2)
            {
                return Error(404, "No service at " + request.RawUrl);
            }

            if (at > 0 && segments[0] != Organization)
            {
                return Error(404, $"Unknown organization '{segments[0]}'");
            }

            var tenant = at > 1 ? FindTenant(segments[1]) : null;
            if (at > 1 && tenant == null)
            {
                return Error(404, $"Unknown tenant '{segments[1]}'");
            }

            var path = string.Join("/", segments.Skip(at + 1));
            if (segments[at] == "storage_")
            {
                return Storage(request, path, body);
            }

            if (IsSignIn(segments[at], path))
            {
                return SignIn(request.HttpMethod, path, request.QueryString, body);
            }

            var authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Bearer ") || authorization.Trim().Length <= "Bearer".Length)
            {
                return Error(401, "A bearer token is required");
            }

            if (segments[at] == "analyzer_")
            {
                return Analyzer(request.HttpMethod, path, request.QueryString);
            }

            var method = request.HttpMethod;
            var query = request.QueryString;
            switch (segments[at])
            {
                case "aifabric_" when tenant != null:
                    return AiService(method, path, query, body, (string)tenant["id"]);
                case "taskmining_" when tenant != null:
                    return StudyService(method, path, query, body, (string)tenant["id"]);
                case "discovery_":
                    return Discovery(path);
                case "portal_":
                    return Portal(path);
                case "identity_":
                    return Identity(method, path, query, body);
                case "license_":
                    return Error(403, "No licence is granted: the stand-in refuses every licence request");
                case "automationhub_":
                    return IdeaHub(method, path, query, body);
                default:
                    return Error(404, "No service at " + request.RawUrl);
            }
        }

        private Reply Storage(HttpListenerRequest request, string blobName, byte[] body)
        {
            if (request.Headers["Authorization"] != null)
            {
                return Error(403, "A signed URL is used without an Authorization header");
            }

            if (request.QueryString["sp"] != request.HttpMethod || request.QueryString["sig"] != Sign(request.HttpMethod, blobName))
            {
                return Error(403, "The signature does not match the blob and method");
            }

            var file = BlobFile(blobName);
            if (request.HttpMethod == "PUT")
            {
                if (request.Headers["x-ms-blob-type"] != "BlockBlob")
                {
                    return Error(400, "x-ms-blob-type must be BlockBlob");
                }

                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The request's Content-Type is not stored with the blob, so a later GET always
                // answers application/octet-stream, where Azure returns the content type given at
                // upload.
                File.WriteAllBytes(file, body);
                return new Reply { Status = 201 };
            }

            return File.Exists(file) ? new Reply { Status = 200, Bytes = File.ReadAllBytes(file) } : Error(404, "The blob does not exist");
        }

        private Reply AiService(string method, string path, NameValueCollection query, byte[] body, string tenantId)
        {
            if (method == "GET" && path == "ai-pkgmanager/v1/projects")
            {
                return AifData(Page(_aifProjects.Where(p => Same(p["tenantId"], tenantId)), query));
            }

            if (method == "GET" && Is(path, "ai-pkgmanager/v1/projects/*", out var args))
            {
                var project = _aifProjects.FirstOrDefault(p => Same(p["id"], args[0]) && Same(p["tenantId"], tenantId));
                return project != null ? Json(project) : AifError(404, "Project not found");
            }

            if (method == "GET" && path == "ai-trainer/v1/datasets/listDataset")
            {
                return ListDataset(query, tenantId);
            }

            if (path == "ai-trainer/v1/datasets" && (method == "GET" || method == "POST"))
            {
                var project = _aifProjects.FirstOrDefault(p => Same(p["id"], query["projectId"]) && Same(p["tenantId"], tenantId));
                if (project == null)
                {
                    return AifError(404, "Project not found");
                }

                var inProject = _datasets.Where(d => Same(d["projectId"], query["projectId"])).ToList();
                if (method == "GET")
                {
                    return AifData(Page(inProject, query));
                }

                var payload = Body(body);
                var name = (string)payload["name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    return AifError(400, "A dataset needs a name");
                }

                if (inProject.Any(d => Same(d["name"], name)))
                {
                    return AifError(409, $"Dataset '{name}' already exists in the project");
                }

                var dataset = new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["projectId"] = project["id"], ["tenantId"] = tenantId,
                    ["name"] = name, ["description"] = payload["description"], ["createdOn"] = DateTime.UtcNow
                };
                _datasets.Add(dataset);
                return AifData(dataset);
            }

            if (method == "GET" && Is(path, "ai-trainer/v1/datasets/*", out args))
            {
                var dataset = FindDataset(tenantId, query["projectId"], args[0]);
                return dataset != null ? AifData(dataset) : AifError(404, "Dataset not found");
            }

            if (method == "GET" && path == "ai-helper/v1/signedURL")
            {
                var url = SignedUrl(tenantId, query["blobName"], query["signingMethod"], query["contentType"]);
                return url != null ? AifData(url) : AifError(404, $"No dataset holds blob '{query["blobName"]}'");
            }

            if (method == "POST" && path == "ai-helper/v1/signedURL/batch")
            {
                var payload = Body(body);
                var urls = payload["blobNames"].Select(n => SignedUrl(tenantId, (string)n, (string)payload["signingMethod"],
                    (string)payload["contentType"])).ToList();
                return urls.Contains(null) ? AifError(404, "A blob name is outside every dataset") : AifData(urls);
            }

            return AifError(404, $"No endpoint {method} {path}");
        }

        /// <summary>
        /// Lists one folder of a dataset page by page: files and folders (names ending in '/'), the page token being
        /// the offset of the next page.
        /// </summary>
        private Reply ListDataset(NameValueCollection query, string tenantId)
        {
            var directory = (query["directoryName"] ?? string.Empty).TrimEnd('/');
            var parts = directory.Split('/');
            if (parts.Length < 2 || FindDataset(tenantId, parts[0], parts[1]) == null)
            {
                return AifError(404, "Dataset not found");
            }

            var folder = BlobFile(directory);
            var entries = Directory.Exists(folder)
                ? Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal).ToList()
                : new List<string>();
            var offset = int.Parse(query["pageToken"] ?? "0");
            var pageSize = int.Parse(query["pageSize"] ?? "1000");
            var items = entries.Skip(offset).Take(pageSize).Select(entry =>
            {
                var blobName = directory + "/" + Path.GetFileName(entry);
                return Directory.Exists(entry)
                    ? (object)new { blobName = blobName + "/", blobType = "DIRECTORY" }
                    : new
                    {
                        blobName, blobType = "FILE", contentType = "application/octet-stream", mediaLink = SignUrl("GET", blobName),
                        blobSize = new FileInfo(entry).Length,
                        createTime = (long)(File.GetCreationTimeUtc(entry) - new DateTime(1970, 1, 1)).TotalMilliseconds
                    };
            }).ToList();
            var next = offset + pageSize < entries.Count ? (offset + pageSize).ToString() : null;
            return AifData(new { nextPageToken = next, dataList = items });
        }

        private object SignedUrl(string tenantId, string blobName, string method, string contentType)
        {
            var parts = (blobName ?? string.Empty).Split('/');
            if (parts.Length < 3 || parts.Any(string.IsNullOrEmpty) || (method != "GET" && method != "PUT") ||
                FindDataset(tenantId, parts[0], parts[1]) == null)
            {
                return null;
            }

            BlobFile(blobName);
            return new { contentType, signingMethod = method, url = SignUrl(method, blobName) };
        }

        private Reply StudyService(string method, string path, NameValueCollection query, byte[] body, string tenantId)
        {
            if (method == "GET" && path == AdminPath + "projects")
            {
                var projects = _tmProjects.Where(p => Same(p["tenantId"], tenantId)).ToList();
                return Json(new { items = projects.Take(int.Parse(query["$take"] ?? "100")), totalCount = projects.Count, query = (object)null });
            }

            if (method == "GET" && Is(path, AdminPath + "study/for-dataset/*", out var args))
            {
                var study = _studies.FirstOrDefault(s => Same(s["aifDatasetId"], args[0]) && Same(s["tenantId"], tenantId));
                return study != null ? Json(study) : Error(404, "No study for the dataset");
            }

            if (method == "POST" && path == AdminPath + "study/upload/start")
            {
                return StartUpload(Body(body), tenantId);
            }

            if (method == "POST" && Is(path, AdminPath + "study/*/key", out args))
            {
                var study = FindStudy(tenantId, args[0]);
                var payload = Body(body);
                if (study == null)
                {
                    return Error(404, "Study not found");
                }

                if ((string)payload["version"] != StudyKeyVersion)
                {
                    return Error(400, $"Unknown key version '{payload["version"]}'");
                }

                byte[] saltAndKey;
                try
                {
                    saltAndKey = _studyKey.Decrypt(Convert.FromBase64String((string)payload["encryptedKey"]), false);
                }
                catch (CryptographicException)
                {
                    return Error(400, "The key was not wrapped with this study's public key");
                }

                var saltLength = (int)payload["saltLength"];
                if (saltLength < 0 || saltLength > saltAndKey.Length)
                {
                    return Error(400, "The salt is longer than the wrapped key");
                }

                return Json(new
                {
                    studyId = study["id"], version = StudyKeyVersion,
                    key = Convert.ToBase64String(saltAndKey, saltLength, saltAndKey.Length - saltLength)
                });
            }

            if (method == "POST" && path == AdminPath + "study/upload/status")
            {
                var payload = Body(body);
                var study = FindStudy(tenantId, (string)payload["studyId"]);
                if (study == null)
                {
                    return Error(404, "Study not found");
                }

                study["numberOfFiles"] = (int)study["numberOfFiles"] + (int)payload["uploadedFiles"];
                study["sizeOfFiles"] = (long)study["sizeOfFiles"] + ((long?)payload["sizeOfUploadedFiles"] ?? 0);
                study["status"] = "Updated";
                study["modifiedAt"] = DateTime.UtcNow;
                return Json(study);
            }

            if (Is(path, AdminPath + "p/*/uploading/requests", out args) && (method == "GET" || method == "POST"))
            {
                var project = _tmProjects.FirstOrDefault(p => Same(p["id"], args[0]) && Same(p["tenantId"], tenantId));
                if (project == null)
                {
                    return Error(404, "Project not found");
                }

                if (method == "POST")
                {
                    // The admin's side: asks the project's recorders to upload what they captured until now.
                    var payload = Body(body);
                    _uploadRequests.Add(new JObject
                    {
                        ["userId"] = payload["userId"], ["projectId"] = project["id"], ["tenantId"] = tenantId,
                        ["requestedBy"] = payload["requestedBy"] ?? _user, ["requestedDate"] = DateTime.UtcNow
                    });
                    return Json(_uploadRequests.Last(), 201);
                }

                return Json(_uploadRequests.Where(r => Same(r["projectId"], args[0])));
            }

            if (method == "GET" && Is(path, "storage/metadata/*", out args))
            {
                return FindStudy(tenantId, args[0]) != null && _metadata.TryGetValue(args[0], out var metadata)
                    ? Json(metadata)
                    : Error(404, "No metadata for the study");
            }

            if (method == "POST" && path == "storage/metadata/store")
            {
                var metadata = Body(body);
                var study = FindStudy(tenantId, (string)metadata["studyId"]);
                var dataset = _datasets.FirstOrDefault(d => Same(d["id"], (string)metadata["datasetId"]) && Same(d["tenantId"], tenantId));
                if (study == null || dataset == null)
                {
                    return Error(404, "Study or dataset not found");
                }

                _metadata[(string)study["id"]] = metadata;
                var file = BlobFile($"{dataset["projectId"]}/{dataset["id"]}/_dsmeta.json");
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, metadata.ToString(Formatting.Indented));
                }

                return Json(metadata);
            }

            return Error(404, $"No endpoint {method} {path}");
        }

        /// <summary>
        /// Opens a study for an AI dataset (a new one when no study id is given) and hands out the public key that
        /// wraps the dataset's key.
        /// </summary>
        private Reply StartUpload(JObject payload, string tenantId)
        {
            var project = _tmProjects.FirstOrDefault(p => Same(p["id"], (string)payload["projectId"]) && Same(p["tenantId"], tenantId));
            var aifDataset = payload["aifDataset"] as JObject;
            if (project == null || aifDataset == null || FindDataset(tenantId, (string)aifDataset["projectId"], (string)aifDataset["id"]) == null)
            {
                return Error(404, "Project or AI dataset not found");
            }

            var studyId = (string)payload["studyId"];
            var study = studyId != null ? FindStudy(tenantId, studyId) : null;
            if (studyId != null && study == null)
            {
                return Error(404, "Study not found");
            }

            if (study == null)
            {
                study = new JObject
                {
                    ["id"] = Guid.NewGuid().ToString(), ["tenantId"] = tenantId, ["projectId"] = project["id"], ["userId"] = _user,
                    ["name"] = aifDataset["name"], ["numberOfFiles"] = 0, ["sizeOfFiles"] = 0L, ["status"] = "Created",
                    ["createdAt"] = DateTime.UtcNow, ["modifiedAt"] = null, ["aifDatasetId"] = aifDataset["id"]
                };
                _studies.Add(study);
            }

            return Json(new
            {
                companyId = OrganizationId, tenantId, studyId = study["id"],
                publicKeyBundle = new { name = Organization, version = StudyKeyVersion, pubKeyXml = _studyKey.ToXmlString(false) }
            });
        }

        private JObject FindTenant(string idOrName)
        {
            return _tenants.FirstOrDefault(t => Same(t["id"], idOrName) || Same(t["name"], idOrName));
        }

        private JObject FindDataset(string tenantId, string projectId, string datasetId)
        {
            return _datasets.FirstOrDefault(d => Same(d["id"], datasetId) && Same(d["projectId"], projectId) && Same(d["tenantId"], tenantId));
        }

        private JObject FindStudy(string tenantId, string studyId)
        {
            return _studies.FirstOrDefault(s => Same(s["id"], studyId) && Same(s["tenantId"], tenantId));
        }

        private string BlobFile(string blobName)
        {
            var file = Path.GetFullPath(Path.Combine(DataFolder, blobName));
            if (!file.StartsWith(DataFolder + Path.DirectorySeparatorChar))
            {
                throw new ArgumentException($"Blob name '{blobName}' leaves the storage");
            }

            return file;
        }

        private string SignUrl(string method, string blobName)
        {
            var path = string.Join("/", blobName.Split('/').Select(Uri.EscapeDataString));
            return $"{BaseUrl}storage_/{path}?sp={method}&sig={Sign(method, blobName)}";
        }

        private string Sign(string method, string blobName)
        {
            using (var hmac = new HMACSHA256(_signingSecret))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(method + "\n" + blobName))).Replace("-", string.Empty);
            }
        }

        private static object Page(IEnumerable<JObject> items, NameValueCollection query)
        {
            var sortBy = query["sortBy"];
            if (sortBy != null)
            {
                items = query["sortOrder"] == "DESC" ? items.OrderByDescending(i => i[sortBy] as JValue) : items.OrderBy(i => i[sortBy] as JValue);
            }

            var all = items.ToList();
            var pageSize = int.Parse(query["pageSize"] ?? "100");
            var pageNum = int.Parse(query["pageNum"] ?? "0");
            return new { pageSize, pageNum, totalCount = all.Count, dataList = all.Skip(pageNum * pageSize).Take(pageSize) };
        }

        private static bool Is(string path, string pattern, out string[] args)
        {
            var parts = path.Split('/');
            var expected = pattern.Split('/');
            args = parts.Where((p, i) => i < expected.Length && expected[i] == "*").ToArray();
            return parts.Length == expected.Length && parts.Select((p, i) => expected[i] == "*" ? p.Length > 0 : p == expected[i]).All(x => x);
        }

        private static bool Same(JToken token, string value)
        {
            return string.Equals((string)token, value, StringComparison.OrdinalIgnoreCase);
        }

        private static JObject Body(byte[] body)
        {
            return body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
        }

        private static Reply Json(object json, int status = 200) => new Reply { Status = status, Json = json };

        private static Reply Error(int status, string message) => Json(new { statusCode = status, message }, status);

        private static Reply AifData(object data) => Json(new { respCode = 200, respMsg = "Success", data });

        private static Reply AifError(int status, string message) => Json(new { respCode = status, respMsg = message, data = (object)null }, status);

        private sealed class Reply
        {
            public int Status;
            public object Json;
            public byte[] Bytes;
            public string Location;
        }
    }
}
