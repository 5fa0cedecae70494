using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TaskMining.Portal.Client.TaskMining.Models.Dataset;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.TaskMining;
using UiPath.Portal.Client.TaskMining.Models;
using Xunit;

namespace Portal.Tests
{
    /// <summary>
    /// This class shares the single server with the rest of the collection, so tests must not rely
    /// on the data being empty.
    /// </summary>
    [Collection("stand-in")]
    public class StudyServiceTests
    {
        private readonly StandIn _standIn;

        public StudyServiceTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task Study_projects_are_listed()
        {
            // Single() holds because the server is built with exactly one project, "Invoices", and
            // that project must be the default.
            var project = (await _standIn.Studies().Projects.ListAsync()).Items.Single();

            Assert.Equal("Invoices", project.Name);
            Assert.True(project.IsDefault);
        }

        [Fact]
        public async Task Upload_start_opens_the_dataset_study_whose_key_unwraps_and_takes_the_upload_status()
        {
            var studies = _standIn.Studies();
            var (dataset, start) = await StartAsync(studies);
            var aes = Aes.Create();
            // The salt bytes go in front of the AES key before wrapping. SaltLength lets the
            // service drop them, so the key it returns must equal the AES key alone.
            var salt = new byte[16];
            var rsa = RSA.Create();
            rsa.FromXmlString(start.PublicKeyBundle.PubKeyXml);
            // The key is wrapped with PKCS#1 v1.5 padding under the public key from the upload
            // start, tagged with that key's version.
            var wrapped = rsa.Encrypt(salt.Concat(aes.Key).ToArray(), RSAEncryptionPadding.Pkcs1);

            var key = await studies.Studies.GetPublicKeyAsync(start.StudyId, new StudyPublicKeyRequest
            {
                EncryptedKey = Convert.ToBase64String(wrapped), SaltLength = salt.Length, Version = start.PublicKeyBundle.Version
            });
            // Reporting five uploaded files must set the file count to 5 and move the study to
            // Updated.
            await studies.Studies.ReportUploadStatusAsync(new UploadStatusPayload { StudyId = start.StudyId, UploadedFiles = 5 });

            Assert.Equal(Convert.ToBase64String(aes.Key), key.Key);
            var study = await studies.Studies.GetForAifDatasetAsync(dataset.Id.ToString());
            Assert.Equal(start.StudyId, study.Id);
            Assert.Equal(5, study.NumberOfFiles);
            Assert.Equal(StudyStatus.Updated, study.Status);
        }

        [Fact]
        public async Task Dataset_metadata_is_saved_read_back_and_becomes_the_dsmeta_blob()
        {
            var studies = _standIn.Studies();
            var (dataset, start) = await StartAsync(studies);
            // A study has no metadata until some is saved.
            Assert.Null(await studies.Metadata.GetMetadata(start.StudyId));

            await studies.Metadata.SaveMetadata(new DatasetMetadata
            {
                StudyId = start.StudyId, DatasetId = dataset.Id, DatasetName = dataset.Name,
                Encryption = new DatasetEncryptionSettings { Iv = "aXY=", KeyEncrypted = "a2V5", KeySaltLength = 16, KeyVersion = "1" }
            });

            Assert.Equal("a2V5", (await studies.Metadata.GetMetadata(start.StudyId)).Encryption.KeyEncrypted);
            var aif = _standIn.Aif();
            // Saving the metadata also writes _dsmeta.json into the dataset's storage, and it is
            // read back here through a signed download URL.
            var url = await aif.SignedUrl.GetSignedUrlForDownloadAsync("_dsmeta.json", dataset);
            var blob = JsonConvert.DeserializeObject<DatasetMetadata>(Encoding.UTF8.GetString(await aif.DatasetFiles.DownloadAsync(url.Data[0])));
            Assert.Equal(dataset.Id, blob.DatasetId);
            Assert.Equal("aXY=", blob.Encryption.Iv);
        }

        [Fact]
        public async Task On_demand_upload_requests_are_read()
        {
            var studies = _standIn.Studies();
            var project = (await studies.Projects.ListAsync()).Items.Single();
            // One second of slack, so a request stamped in the same instant still counts as newer.
            var before = DateTime.UtcNow.AddSeconds(-1);

            await _standIn.AdminSendAsync(HttpMethod.Post, $"acme/DefaultTenant/taskmining_/console/v2/api/admin/p/{project.Id}/uploading/requests",
                "{\"userId\":\"u7\",\"requestedBy\":\"admin\"}");
            var requests = await studies.OnDemandRequests.GetUploadRequests(project.Id);

            Assert.Contains(requests, r => r.UserId == "u7" && r.ProjectId == project.Id && r.RequestedDate > before);
            // An unknown project yields null, not an empty list.
            Assert.Null(await studies.OnDemandRequests.GetUploadRequests(Guid.NewGuid()));
        }

        private async Task<(Dataset, UploadStartResponse)> StartAsync(TaskMiningClient studies)
        {
            var dataset = await _standIn.NewDatasetAsync(_standIn.Aif());
            // A new dataset has no study until the upload start opens one.
            Assert.Null(await studies.Studies.GetForAifDatasetAsync(dataset.Id.ToString()));
            var start = await studies.Studies.RequestUploadStartAsync(new UploadStartPayload
            {
                ProjectId = (await studies.Projects.ListAsync()).Items[0].Id,
                AifDataset = new AifDatasetMapping { Id = dataset.Id.ToString(), Name = dataset.Name, ProjectId = dataset.ProjectId.ToString() }
            });
            return (dataset, start);
        }
    }
}
