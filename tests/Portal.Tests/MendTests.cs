using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Polly;
using TaskMining.Portal.Client.CircuitBreaker;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using Xunit;

namespace Portal.Tests
{
    [Collection("stand-in")]
    public class MendTests
    {
        private readonly StandIn _standIn;

        public MendTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task Parallel_first_calls_into_one_partition_leave_later_calls_working()
        {
            var aif = _standIn.Aif();
            var projectId = (await aif.Projects.ListAsync()).Items[0].Id;

            // What racing first calls do: each adds a breaker for the same partition.
            Parallel.For(0, 4, _ => aif.Context.CircuitBreakerPolicies.TryAdd(
                new CircuitBreakerPartition { Level = CircuitBreakerPartitionLevel.Project, Value = projectId },
                Policy.Handle<Exception>().CircuitBreakerAsync(5, TimeSpan.FromMinutes(1))));
            // Eight concurrent calls go through the same partition's breaker.
            await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() => aif.Projects.GetAsync(projectId))));

            Assert.Equal(projectId, (await aif.Projects.GetAsync(projectId)).Id);
        }

        [Fact]
        public async Task Non_2xx_answers_reach_the_caller_as_ApiRequestException()
        {
            var aif = _standIn.Aif();
            var dataset = await _standIn.NewDatasetAsync(aif);
            var signedForGet = (await aif.SignedUrl.GetSingleSignedUrlForDownloadAsync("x.bin", dataset)).Data;

            // A URL signed for download is refused for an upload with 403. A non-2xx answer is
            // never returned as a value.
            var upload = await Assert.ThrowsAsync<ApiRequestException>(() => aif.DatasetFiles.UploadAsync(signedForGet, new byte[] { 1 }));

            Assert.Equal(HttpStatusCode.Forbidden, upload.Response.StatusCode);
        }
    }
}
