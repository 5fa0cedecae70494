using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using Xunit;

namespace Portal.Tests
{
    [Collection("stand-in")]
    public class AiServiceTests
    {
        private readonly StandIn _standIn;

        public AiServiceTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task Projects_are_listed_and_fetched()
        {
            var aif = _standIn.Aif();

            var listed = (await aif.Projects.ListAsync()).Items.Single();
            var fetched = await aif.Projects.GetAsync(listed.Id);

            Assert.Equal("Invoices", listed.Name);
            Assert.Equal(listed.Id, fetched.Id);
            Assert.Equal(_standIn.Server.OrganizationId, fetched.OrganizationId);
        }

        [Fact]
        public async Task Datasets_are_created_listed_fetched_and_checked()
        {
            var aif = _standIn.Aif();
            var dataset = await _standIn.NewDatasetAsync(aif);
            var projectId = dataset.ProjectId.ToString();

            Assert.Contains((await aif.Datasets.ListAsync(projectId)).Items, d => d.Id == dataset.Id);
            Assert.Equal(dataset.Name, (await aif.Datasets.GetAsync(dataset.Id.ToString(), projectId)).Name);
            Assert.Equal(HttpStatusCode.OK, await aif.Datasets.EnsureDatasetAsync(dataset.Id.ToString(), projectId));
            // An unknown dataset comes back as a NotFound status, not as an exception.
            Assert.Equal(HttpStatusCode.NotFound, await aif.Datasets.EnsureDatasetAsync(Guid.NewGuid().ToString(), projectId));
        }

        [Fact]
        public async Task Bytes_go_up_and_down_through_one_and_batch_signed_urls()
        {
            var aif = _standIn.Aif();
            var dataset = await _standIn.NewDatasetAsync(aif);

            var one = (await aif.SignedUrl.GetSingleSignedUrlForUploadAsync("_1.0.0.dsversion", dataset)).Data;
            await aif.DatasetFiles.UploadAsync(one, Encoding.UTF8.GetBytes("1.0.0"));
            // The batch answer keeps the order of BlobPaths. Only b.jpg (index 1) is uploaded, so
            // a.zip stays missing.
            var batch = (await aif.SignedUrl.GetSignedUrlBatchAsync(new BatchSignedUrlRequest
            {
                Dataset = dataset, BlobPaths = new[] { "u/a.zip.tmenc", "u/b.jpg.tmenc" }, Method = SignedUrlMethod.Put
            })).Data;
            await aif.DatasetFiles.UploadAsync(batch[1], new byte[] { 7, 8 });

            var download = await aif.SignedUrl.GetSignedUrlForDownloadAsync("u/b.jpg.tmenc", dataset);
            Assert.Equal(new byte[] { 7, 8 }, await aif.DatasetFiles.DownloadAsync(download.Data[0]));
            var version = await aif.SignedUrl.GetSingleSignedUrlForDownloadAsync("_1.0.0.dsversion", dataset);
            Assert.Equal("1.0.0", Encoding.UTF8.GetString(await aif.DatasetFiles.DownloadAsync(version.Data)));
            var missing = await aif.SignedUrl.GetSignedUrlForDownloadAsync("u/a.zip.tmenc", dataset);
            // A signed download of a blob that was never uploaded fails with 404, thrown as
            // ApiRequestException.
            var refusal = await Assert.ThrowsAsync<ApiRequestException>(() => aif.DatasetFiles.DownloadAsync(missing.Data[0]));
            Assert.Equal(HttpStatusCode.NotFound, refusal.Response.StatusCode);
        }

        [Fact]
        public async Task A_blob_name_with_query_characters_is_signed_whole()
        {
            var aif = _standIn.Aif();
            var dataset = await _standIn.NewDatasetAsync(aif);

            // The name holds &, space, +, = and #. If any of them were read as query or fragment
            // syntax, the stored name would be cut short.
            var one = (await aif.SignedUrl.GetSingleSignedUrlForUploadAsync("u/R&D a+b=c#1.zip", dataset)).Data;
            await aif.DatasetFiles.UploadAsync(one, new byte[] { 5 });

            var listed = (await aif.DatasetFiles.ListFilesAsync(dataset, "u/")).Data;
            // Listed names carry the project and dataset ids as a prefix.
            Assert.Equal($"{dataset.ProjectId}/{dataset.Id}/u/R&D a+b=c#1.zip", listed.Items.Single().BlobName);
        }

        [Fact]
        public async Task Dataset_files_are_listed_page_by_page()
        {
            var aif = _standIn.Aif();
            var dataset = await _standIn.NewDatasetAsync(aif);
            var urls = (await aif.SignedUrl.GetSignedUrlBatchAsync(new BatchSignedUrlRequest
            {
                Dataset = dataset, BlobPaths = new[] { "_dsmeta.json", "u/2024.01.02/data/x.zip.tmenc" }, Method = SignedUrlMethod.Put
            })).Data;
            foreach (var url in urls)
            {
                await aif.DatasetFiles.UploadAsync(url, new byte[] { 1 });
            }

            // With no prefix, the root is listed one level deep: the root file and the folder
            // "u/", one per page.
            var first = (await aif.DatasetFiles.ListFilesAsync(dataset, pageSize: 1)).Data;
            var second = (await aif.DatasetFiles.ListFilesAsync(dataset, pageSize: 1, pageToken: first.NextPageToken)).Data;
            var inFolder = (await aif.DatasetFiles.ListFilesAsync(dataset, "u/2024.01.02/data/")).Data;

            var root = $"{dataset.ProjectId}/{dataset.Id}/";
            Assert.Equal(new[] { "FILE " + root + "_dsmeta.json", "DIRECTORY " + root + "u/" },
                first.Items.Concat(second.Items).Select(f => f.BlobType + " " + f.BlobName));
            // A null token marks the last page.
            Assert.Null(second.NextPageToken);
            Assert.Equal(root + "u/2024.01.02/data/x.zip.tmenc", inFolder.Items.Single().BlobName);
        }
    }
}
