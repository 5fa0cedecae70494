// Stand-in for service discovery, the organization/portal service, the identity settings service and the idea hub's
// open API: answers for the organization and tenants given on the command line, settings and ideas that callers store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace ServiceStandIn
{
    public sealed partial class StandInServer
    {
        private static readonly string[] ServiceTypes = { "taskmining", "aifabric" };

        private readonly List<JObject> _settings = new List<JObject>();
        private readonly List<JObject> _ideas = new List<JObject>();
        private readonly List<JObject> _categories = new List<JObject>();
        private readonly List<JObject> _documents = new List<JObject>();

        private Reply Discovery(string path)
        {
            var root = BaseUrl + "discovery_/";
            if (path == string.Empty)
            {
                return Json(new
                {
                    organizationUrl = root + "organization",
                    tenantsUrl = root + "tenants",
                    tenants = _tenants.ToDictionary(t => (string)t["name"], t => new
                    {
                        tenantUrl = root + "tenants/" + Uri.EscapeDataString((string)t["name"]),
                        serviceInstances = ServiceTypes.ToDictionary(s => s, s => new
                        {
                            licenseUrl = LicenseUrl(t, s) + "/status", licenseProductsUrl = LicenseUrl(t, s) + "/products",
                            leaseUrl = LicenseUrl(t, s) + "/lease"
                        })
                    })
                });
            }

            if (path == "organization")
            {
                return Json(new
                {
                    id = OrganizationId, name = Organization, logicalName = Organization, status = "Enabled", createdOn = _started,
                    tenantsUrl = root + "tenants"
                });
            }

            var tenant = Is(path, "tenants/*", out var args) ? FindTenant(args[0]) : null;
            return tenant == null
                ? Error(404, "Not found")
                : Json(new
                {
                    id = tenant["id"], name = tenant["name"], status = "Enabled", logicalName = tenant["name"],
                    tenantServiceInstances = ServiceTypes.Select(s => new { serviceType = s, url = ServiceUrl(tenant, s), friendlyUrl = ServiceUrl(tenant, s) })
                });
        }

        private Reply Portal(string path)
        {
            if (path == "api/organization/UserOrganizationInfo")
            {
                return Json(new
                {
                    accountUserDto = new { accountGlobalId = OrganizationId, accountLogicalName = Organization, companyName = Organization, createdOn = _started },
                    emailId = _user, userGlobalId = _userId, userName = _user, groups = new Guid?[0], userCreatedOn = _started
                });
            }

            var isDetails = Is(path, "api/organization/*/tenants/*", out var args);
            if (!isDetails && !Is(path, "api/organization/*", out args) && !Is(path, "api/organization/*/tenantservices", out args))
            {
                return Error(404, "Not found");
            }

            if (args[0] != OrganizationId && args[0] != Organization)
            {
                return Error(404, $"Unknown organization '{args[0]}'");
            }

            if (isDetails)
            {
                var tenant = FindTenant(args[1]);
                return tenant == null
                    ? Error(404, $"Unknown tenant '{args[1]}'")
                    : Json(new
                    {
                        name = tenant["name"], id = tenant["id"], status = "Enabled", tenantUrl = BaseUrl + $"{Organization}/{tenant["name"]}",
                        serviceInstances = new[] { new { serviceType = "TaskMining", url = ServiceUrl(tenant, "taskmining"), status = "Enabled" } },
                        createdOn = _started, updatedOn = _started
                    });
            }

            if (path.EndsWith("/tenantservices"))
            {
                var results = _tenants.SelectMany(t => ServiceTypes.Select(s => new
                {
                    serviceType = s, status = "Enabled", tenant = new { id = t["id"], name = t["name"] }
                })).ToList();
                return Json(new { totalCount = results.Count, results });
            }

            return Json(_tenants.Select(t => new { id = t["id"], name = t["name"], globalId = t["id"], enableBasicAuth = false, status = "Enabled" }));
        }

        private Reply Identity(string method, string path, NameValueCollection query, byte[] body)
        {
            if (path != "api/setting" || (method != "GET" && method != "PUT"))
            {
                return Error(404, $"No endpoint {method} {path}");
            }

            var partition = query["partitionGlobalId"];
            if (method == "PUT")
            {
                // The admin's side: stores {partitionGlobalId, settings: [{key, value}]}.
                var payload = Body(body);
                partition = (string)payload["partitionGlobalId"];
                foreach (var setting in payload["settings"])
                {
                    _settings.RemoveAll(s => Same(s["partitionGlobalId"], partition) && Same(s["key"], (string)setting["key"]));
                    _settings.Add(new JObject
                    {
                        ["id"] = _settings.Count + 1, ["key"] = setting["key"], ["value"] = setting["value"],
                        ["partitionGlobalId"] = partition, ["userId"] = null
                    });
                }
            }

            var keys = query.GetValues("key") ?? new string[0];
            return Json(_settings.Where(s => Same(s["partitionGlobalId"], partition) && (keys.Length == 0 || keys.Contains((string)s["key"]))));
        }

        /// <summary>
        /// The idea hub's open API: ideas are submitted through the questionnaire (the fields it lists are the ones read
        /// back), their categories make the hierarchy, and documents are attached to an idea.
        /// </summary>
        private Reply IdeaHub(string method, string path, NameValueCollection query, byte[] body)
        {
            const string api = "api/v1/openapi/";
            if (method == "GET" && path == api + "questionnaireschema")
            {
                return Hub(new
                {
                    sourceType = query["sourceType"],
                    fields = new[]
                    {
                        new { key = "process_name", type = "text", required = true },
                        new { key = "process_description", type = "text", required = false },
                        new { key = "category_name", type = "text", required = false }
                    }
                });
            }

            if (method == "GET" && path == api + "hierarchy")
            {
                return Hub(new
                {
                    levels = new[] { new { category_level_id = 1, category_level_name = "Category", category_level_slug = "category" } },
                    categories = _categories
                });
            }

            if (method == "POST" && path == api + "idea-from-schema")
            {
                var payload = Body(body);
                var name = (string)payload["process_name"];
                if (string.IsNullOrWhiteSpace(name))
                {
                    return Error(400, "process_name is required");
                }

                var category = (string)payload["category_name"];
                if (!string.IsNullOrWhiteSpace(category) && !_categories.Any(c => Same(c["category_name"], category)))
                {
                    _categories.Add(new JObject
                    {
                        ["category_id"] = _categories.Count + 1, ["category_name"] = category, ["category_level_id"] = 1,
                        ["category_order_number"] = _categories.Count + 1, ["category_is_other"] = 0, ["subcategories"] = new JArray()
                    });
                }

                var id = _ideas.Count + 1;
                var idea = new JObject
                {
                    ["process_id"] = id, ["process_slug"] = Slug(name) + "-" + id, ["process_name"] = name,
                    ["process_uuid"] = Guid.NewGuid().ToString(), ["process_description"] = payload["process_description"],
                    ["category_name"] = category
                };
                _ideas.Add(idea);
                return Hub(idea);
            }

            var isDocuments = Is(path, api + "automations/*/documents", out var args);
            if (!isDocuments && !Is(path, api + "automations/*", out args))
            {
                return Error(404, $"No endpoint {method} {path}");
            }

            var found = _ideas.FirstOrDefault(i => Same(i["process_id"], args[0]));
            if (found == null)
            {
                return Error(404, $"No automation {args[0]}");
            }

            if (!isDocuments)
            {
                return method == "GET" ? Hub(found) : Error(404, $"No endpoint {method} {path}");
            }

            if (method == "POST")
            {
                return AddDocument(found, Body(body));
            }

            var documents = _documents.Where(d => Same(d["process_id"], args[0])).ToList();
            return Hub(new { page = 1, pageSize = documents.Count, totalItems = documents.Count, totalPages = 1, documents });
        }

        private Reply AddDocument(JObject idea, JObject payload)
        {
            var title = (string)payload["document_title"];
            if (string.IsNullOrWhiteSpace(title))
            {
                return Error(400, "document_title is required");
            }

            var now = DateTime.UtcNow;
            var epoch = (long)(now - new DateTime(1970, 1, 1)).TotalSeconds;
            var id = _documents.Count + 1;
            var file = payload["file"] as JObject;
            var content = (string)file?["file_content"] ?? string.Empty;
            var size = (string)file?["file_encoding"] == "base64" ? Convert.FromBase64String(content).Length : Encoding.UTF8.GetByteCount(content);
            var document = new JObject
            {
                ["document_id"] = id, ["process_id"] = idea["process_id"], ["embed_link"] = payload["embed_link"],
                ["file_id"] = file != null ? (JToken)id : null, ["created_at"] = now, ["created_epoch"] = epoch,
                ["updated_at"] = now, ["updated_epoch"] = epoch, ["document_is_active"] = 1, ["document_is_deleted"] = 0,
                ["document_uuid"] = Guid.NewGuid().ToString(), ["document_type_id"] = (string)payload["document_type_id"],
                ["document_title"] = title, ["document_description"] = payload["document_description"],
                ["document_slug"] = Slug(title) + "-" + id, ["process_slug"] = idea["process_slug"],
                ["user"] = new JObject { ["user_email"] = payload["submitter"] },
                ["file"] = file == null ? null : new JObject
                {
                    ["file_id"] = id, ["mimetype"] = file["mimetype"], ["filename"] = file["file_name"], ["filesize"] = size,
                    ["originalname"] = file["file_name"], ["created_at"] = now, ["created_epoch"] = epoch
                }
            };
            _documents.Add(document);
            return Hub(document);
        }

        private string ServiceUrl(JObject tenant, string serviceType)
        {
            return $"{BaseUrl}{Organization}/{tenant["name"]}/{serviceType}_";
        }

        private string LicenseUrl(JObject tenant, string serviceType)
        {
            return $"{BaseUrl}license_/api/account/{OrganizationId}/service-license/{tenant["id"]}/{serviceType}";
        }

        private static string Slug(string text)
        {
            return new string(text.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        }

        private static Reply Hub(object data) => Json(new { message = "Success", statusCode = 200, data });
    }
}
