// Example: a caller of the portal client library (part 006) running each job once against the services at one base
// URL (the service stand-in in stubs/ServiceStandIn) and printing what came back.
// Usage: PortalClientExample <base URL> <organization> <tenant> [bearer token]
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TaskMining.Portal.Client;
using TaskMining.Portal.Client.AutomationHub;
using TaskMining.Portal.Client.AutomationHub.Models.Payloads;
using TaskMining.Portal.Client.Discovery;
using TaskMining.Portal.Client.Identity;
using TaskMining.Portal.Client.License;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;

namespace PortalClientExample
{
    /// <summary>
    /// Runs every job in turn against one base URL; a job that fails does not stop the ones after
    /// it.
    /// </summary>
    public static class Program
    {
        private static int _failures;

        /// <summary>
        /// Exit codes: 2 for too few arguments, 1 when any job failed, 0 otherwise, so a run whose
        /// calls are only refused still exits with 0.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: PortalClientExample <base URL> <organization> <tenant> [bearer token]");
                return 2;
            }

            // Trailing slashes are trimmed because every endpoint below appends its own path
            // starting with "/".
            var baseUrl = args[0].TrimEnd('/');
            // Without a fourth argument the fixed token "example-token" is sent.
            var authority = new PortalAuthority(args.Length > 3 ? args[3] : "example-token", args[1], args[2]);
            var aif = new AifClient(authority, new AifEndpoints(baseUrl + "/{organization}/{tenant}/aifabric_"));
            var studies = new TaskMiningClient(authority, new TaskMiningEndpoints(baseUrl + "/{organization}/{tenant}/taskmining_"));
            var discovery = new DiscoveryClient(authority, new DiscoveryEndpoints(baseUrl + "/discovery_/"));
            var portal = new PortalClient(authority, new PortalEndpoints(baseUrl + "/portal_/"));
            var organization = new OrganizationClient(authority, new OrganizationEndpoints(baseUrl + "/portal_/"));
            var identity = new IdentityClient(authority, new IdentityEndpoints(baseUrl + "/identity_/"));
            var licences = new LicenseClient(authority, new LicenseEndpoints(baseUrl + "/license_/"));
            var hub = new AutomationHubClient(authority, new AutomationHubEndpoints(baseUrl + "/{organization}/{tenant}/automationhub_"));

            // AI service: projects and datasets.
            var aifProject = await Run("AI projects: list", async () => (await aif.Projects.ListAsync()).Items.First());
            await Run("AI projects: get", () => aif.Projects.GetAsync(aifProject.Id));
            var dataset = await Run("AI datasets: create", async () =>
                (await aif.Datasets.CreateAsync("example-" + DateTime.UtcNow.ToString("HHmmss"), "made by the example", aifProject.Id)).Data);
            await Run("AI datasets: list", async () => (await aif.Datasets.ListAsync(aifProject.Id)).Items.Select(d => d.Name));
            await Run("AI datasets: get", () => aif.Datasets.GetAsync(dataset.Id.ToString(), aifProject.Id));
            // The second call uses a fresh GUID, so it covers the answer for a dataset that does
            // not exist.
            await Run("AI datasets: exists / missing", async () => new[]
            {
                await aif.Datasets.EnsureDatasetAsync(dataset.Id.ToString(), aifProject.Id),
                await aif.Datasets.EnsureDatasetAsync(Guid.NewGuid().ToString(), aifProject.Id)
            });

            // AI service: signed URLs, blob upload and download, listing page by page.
            await Run("AI blobs: one signed URL, upload", async () =>
            {
                var url = (await aif.SignedUrl.GetSingleSignedUrlForUploadAsync("_1.0.0.dsversion", dataset)).Data;
                await aif.DatasetFiles.UploadAsync(url, Encoding.UTF8.GetBytes("1.0.0"));
                return url.Url;
            });
            await Run("AI blobs: batch signed URLs, upload", async () =>
            {
                var paths = new[] { "user1/2024.01.02/data/a.zip.tmenc", "user1/2024.01.02/images/a.jpg.tmenc" };
                var urls = (await aif.SignedUrl.GetSignedUrlBatchAsync(new BatchSignedUrlRequest
                {
                    Dataset = dataset, BlobPaths = paths, Method = SignedUrlMethod.Put
                })).Data;
                foreach (var url in urls)
                {
                    await aif.DatasetFiles.UploadAsync(url, new byte[] { 1, 2, 3 });
                }

                return urls.Length + " uploaded";
            });
            await Run("AI blobs: download", async () => Encoding.UTF8.GetString(await aif.DatasetFiles.DownloadAsync(
                (await aif.SignedUrl.GetSignedUrlForDownloadAsync("_1.0.0.dsversion", dataset)).Data[0])));
            await Run("AI blobs: download missing", async () => await aif.DatasetFiles.DownloadAsync(
                (await aif.SignedUrl.GetSingleSignedUrlForDownloadAsync("nothing.bin", dataset)).Data));
            await Run("AI files: list page by page", async () =>
            {
                // With a page size of 1, the second call fetches the page named by the first
                // page's token, so at most two files are printed.
                var first = (await aif.DatasetFiles.ListFilesAsync(dataset, pageSize: 1)).Data;
                var second = (await aif.DatasetFiles.ListFilesAsync(dataset, pageSize: 1, pageToken: first.NextPageToken)).Data;
                return first.Items.Concat(second.Items).Select(f => $"{f.BlobType} {f.BlobName}");
            });

            // Study service: projects, a study for the dataset, the key, metadata, upload status, on-demand requests.
            var tmProject = await Run("Study projects: list", async () => (await studies.Projects.ListAsync()).Items.First());
            // Runs before the upload start below, so it shows the answer for a dataset that has no
            // study yet.
            await Run("Study for dataset (none yet)", () => studies.Studies.GetForAifDatasetAsync(dataset.Id.ToString()));
            var start = await Run("Study upload start", () => studies.Studies.RequestUploadStartAsync(new UploadStartPayload
            {
                ProjectId = tmProject.Id,
                AifDataset = new AifDatasetMapping { Id = dataset.Id.ToString(), Name = dataset.Name, ProjectId = aifProject.Id, ProjectName = aifProject.Name },
                UploaderVersion = "example"
            }));
            await Run("Study for dataset", () => studies.Studies.GetForAifDatasetAsync(dataset.Id.ToString()));
            // A fresh AES key and IV each run, the default key being 256 bits; the 16 salt bytes
            // come from a new GUID.
            var aes = Aes.Create();
            var salt = Guid.NewGuid().ToByteArray();
            // The wrapped value is the salt followed by the key, 16 + 32 = 48 bytes; KeySaltLength
            // 16 is what the unwrap request passes as SaltLength.
            var encryption = await Run("Study key wrap", () => Task.FromResult(new DatasetEncryptionSettings
            {
                Iv = Convert.ToBase64String(aes.IV), KeySaltLength = salt.Length, KeyVersion = start.PublicKeyBundle.Version,
                KeyEncrypted = Wrap(start.PublicKeyBundle.PubKeyXml, salt.Concat(aes.Key).ToArray())
            }));
            // True only when the key handed back equals the local AES key, i.e. the salt was
            // stripped by exactly its length.
            await Run("Study key unwrap (matches)", async () => (await studies.Studies.GetPublicKeyAsync(start.StudyId, new StudyPublicKeyRequest
            {
                EncryptedKey = encryption.KeyEncrypted, SaltLength = encryption.KeySaltLength, Version = encryption.KeyVersion
            })).Key == Convert.ToBase64String(aes.Key));
            await Run("Study metadata: none yet", () => studies.Metadata.GetMetadata(start.StudyId));
            await Run("Study metadata: save, get, _dsmeta.json", async () =>
            {
                await studies.Metadata.SaveMetadata(new DatasetMetadata
                {
                    CompanyId = start.CompanyId, TenantId = start.TenantId, StudyId = start.StudyId, ProjectId = tmProject.Id,
                    DatasetId = dataset.Id, DatasetName = dataset.Name, UploaderVersion = "example", Encryption = encryption
                });
                var stored = await studies.Metadata.GetMetadata(start.StudyId);
                var blob = await aif.DatasetFiles.DownloadAsync((await aif.SignedUrl.GetSignedUrlForDownloadAsync("_dsmeta.json", dataset)).Data[0]);
                // Checks that the metadata read back and the _dsmeta.json blob in the dataset
                // carry the same wrapped key.
                return stored.Encryption.KeyEncrypted == JsonConvert.DeserializeObject<DatasetMetadata>(Encoding.UTF8.GetString(blob)).Encryption.KeyEncrypted;
            });
            await Run("Study upload status", async () =>
            {
                await studies.Studies.ReportUploadStatusAsync(new UploadStatusPayload { ProjectId = tmProject.Id, StudyId = start.StudyId, UploadedFiles = 3 });
                return (await studies.Studies.GetForAifDatasetAsync(dataset.Id.ToString())).NumberOfFiles + " files";
            });
            await Run("Study on-demand requests", async () => (await studies.OnDemandRequests.GetUploadRequests(tmProject.Id)).Count + " requests");

            // Discovery, organization and portal, identity.
            var found = await Run("Discovery: services", () => discovery.Discovery.GetServiceDiscoveryAsync());
            var discoveryBase = new Uri(baseUrl + "/discovery_/");
            var org = await Run("Discovery: organization info", () =>
                discovery.Discovery.GetOrganizationInfoAsync(discoveryBase.MakeRelativeUri(new Uri(found.OrganizationUrl)).ToString()));
            var tenant = await Run("Discovery: tenant info", () => discovery.Discovery.GetTenantInfoAsync(
                discoveryBase.MakeRelativeUri(new Uri(found.Tenants[args[2]].TenantUrl)).ToString()));
            await Run("Discovery: organization", () => discovery.Discovery.GetOrganizationAsync());
            await Run("Organization: tenant details", () => organization.Tenants.GetTenantDetails(org.Id, tenant.Id));
            await Run("Portal: tenants", () => portal.Tenants.ListAsync(org.Id));
            await Run("Portal: tenant services", async () => (await portal.Tenants.AvailableServicesAsync(org.Id, org.Name)).Results
                .Select(s => $"{s.Tenant.Name}/{s.ServiceType}: {s.Status}"));
#pragma warning disable CS0618
            await Run("Portal: user organization", () => portal.UserOrganization.GetAsync());
#pragma warning restore CS0618
            await Run("Identity: e-mail settings", () => identity.Settings.GetEmailSettingsAsync(org.Id));

            // Licences: the stand-in refuses them, the caller sees the refusal.
            await Run("Licence: product licence", () => licences.Licences.GetProductLicense(org.Id, tenant.Id, "taskmining"));
            await Run("Licence: attributes", () => licences.Licences.GetProductLicenseAttributes(org.Id, tenant.Id, "taskmining"));
            await Run("Licence: account licences", () => licences.AccountLicences.GetAccountLicenses(org.Id));

            // Idea hub.
            await Run("Hub: questionnaire schema", () => hub.AutomationHub.GetQuestionnaireSchema());
            var idea = await Run("Hub: submit idea", () => hub.AutomationHub.SubmitIdea(
                "{\"process_name\":\"Invoice matching\",\"category_name\":\"Finance\"}"));
            await Run("Hub: get idea", () => hub.AutomationHub.GetIdea(idea.Id.ToString()));
            await Run("Hub: hierarchy", async () => (await hub.AutomationHub.GetHierarchy()).Categories.Select(c => c.Name));
            await Run("Hub: upload document", () => hub.Documents.UploadDocument(idea.Id.ToString(), new AhDocumentPayload
            {
                Submitter = "example", DocumentTitle = "Process map", DocumentTypeId = 1,
                File = new AhFilePayload { FileName = "map.txt", Mimetype = "text/plain", FileContent = "c3RlcHM=", FileEncoding = "base64" }
            }));
            await Run("Hub: documents", async () => (await hub.Documents.GetDocuments(idea.Id.ToString())).Documents.Select(d => d.DocumentTitle));

            Console.WriteLine(_failures == 0 ? "All calls answered." : $"{_failures} calls failed.");
            return _failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// PKCS#1 v1.5 padding limits the input to the key size in bytes minus 11, e.g. 245 bytes
        /// for a 2048-bit key, against the 48 sent here.
        /// </summary>
        private static string Wrap(string publicKeyXml, byte[] saltAndKey)
        {
            using (var rsa = RSA.Create())
            {
                rsa.FromXmlString(publicKeyXml);
                return Convert.ToBase64String(rsa.Encrypt(saltAndKey, RSAEncryptionPadding.Pkcs1));
            }
        }

        /// <summary>
        /// Runs one job and prints its result; an ApiRequestException (a non-2xx answer) is printed with its status.
        /// </summary>
        private static async Task<T> Run<T>(string job, Func<Task<T>> call)
        {
            try
            {
                var result = await call();
                // Strings are printed as they are; anything else as JSON with enums by name, and a
                // null result as "null".
                var text = result as string ?? JsonConvert.SerializeObject(result, new StringEnumConverter());
                Console.WriteLine($"{job}: {(text.Length > 300 ? text.Substring(0, 300) + "..." : text)}");
                return result;
            }
            catch (ApiRequestException ex)
            {
                // A non-2xx answer is an expected outcome here (the licence jobs expect it), so it
                // is printed with status and body but not counted in _failures.
                Console.WriteLine($"{job}: refused, HTTP {(int)ex.Response.StatusCode} {ex.Response.StatusCode} {ex.Response.ContentString}");
            }
            catch (Exception ex)
            {
                _failures++;
                Console.WriteLine($"{job}: FAILED {ex.GetType().Name}: {ex.Message}");
            }

            // Reached only after an exception: null for reference types, false for the jobs that
            // return bool.
            return default(T);
        }
    }
}
