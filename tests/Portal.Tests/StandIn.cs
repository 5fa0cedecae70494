using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ServiceStandIn;
using UiPath.Portal.Client.AiFabric;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.TaskMining;
using Xunit;

namespace Portal.Tests
{
    /// <summary>
    /// The service stand-in, started in this process on a free loopback port for all the tests, and the clients aimed at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public StandIn()
        {
            // Port 0 lets the OS choose a free loopback port. The probe is stopped again so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The organization, tenants, project and user named here are the ones the tests and
            // their URL paths expect. The data folder gets a fresh GUID so separate runs never
            // share files.
            Server = new StandInServer(port, "acme", new[] { "DefaultTenant", "Second" }, new[] { "Invoices" }, "ana@acme.test",
                Path.Combine(Path.GetTempPath(), "portal-tests-" + Guid.NewGuid().ToString("N")));
            Server.Start();
        }

        public StandInServer Server { get; }

        /// <summary>
        /// The organization and tenant must match the server's "acme" and "DefaultTenant", or the
        /// clients' calls miss them.
        /// </summary>
        public PortalAuthority Authority { get; } = new PortalAuthority("test-token", "acme", "DefaultTenant");

        public string Url(string path) => Server.BaseUrl + path;

        public AifClient Aif() => new AifClient(Authority, new AifEndpoints(Url("{organization}/{tenant}/aifabric_")));

        public TaskMiningClient Studies() => new TaskMiningClient(Authority, new TaskMiningEndpoints(Url("{organization}/{tenant}/taskmining_")));

        public async Task<Dataset> NewDatasetAsync(AifClient aif)
        {
            // The first listed project is used. The dataset name gets a new GUID, so datasets from
            // different tests never clash.
            var project = (await aif.Projects.ListAsync()).Items[0];
            return (await aif.Datasets.CreateAsync("ds-" + Guid.NewGuid().ToString("N"), "test", project.Id)).Data;
        }

        /// <summary>The admin's side of the services, which the library doesn't call.</summary>
        public async Task AdminSendAsync(HttpMethod method, string path, string json)
        {
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "admin-token");
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                (await http.SendAsync(new HttpRequestMessage(method, Url(path)) { Content = content })).EnsureSuccessStatusCode();
            }
        }

        public void Dispose()
        {
            // The server is disposed before its data folder is deleted, so it no longer writes
            // there.
            Server.Dispose();
            Directory.Delete(Server.DataFolder, true);
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn>
    {
    }
}
