using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Portal.Client;
using TaskMining.Portal.Client.AutomationHub;
using TaskMining.Portal.Client.AutomationHub.Models.Payloads;
using TaskMining.Portal.Client.Discovery;
using TaskMining.Portal.Client.Discovery.Enums;
using TaskMining.Portal.Client.Identity;
using TaskMining.Portal.Client.License;
using UiPath.Portal.Client;
using UiPath.Portal.Client.Core;
using UiPath.Portal.Client.Models;
using Xunit;

namespace Portal.Tests
{
    [Collection("stand-in")]
    public class PortalServicesTests
    {
        private readonly StandIn _standIn;

        public PortalServicesTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        private string OrganizationId => _standIn.Server.OrganizationId;

        [Fact]
        public async Task Discovery_gives_the_organization_and_its_tenants()
        {
            var endpoints = new DiscoveryEndpoints(_standIn.Url("discovery_/"));
            var discovery = new DiscoveryClient(_standIn.Authority, endpoints).Discovery;
            var root = new Uri(endpoints.BaseUri);

            var found = await discovery.GetServiceDiscoveryAsync();
            // The discovery answer holds absolute URLs, and the client methods take paths relative
            // to the discovery base.
            var organization = await discovery.GetOrganizationInfoAsync(root.MakeRelativeUri(new Uri(found.OrganizationUrl)).ToString());
            var tenant = await discovery.GetTenantInfoAsync(root.MakeRelativeUri(new Uri(found.Tenants["Second"].TenantUrl)).ToString());

            // Tenants come in this order, and tenants[1] below relies on it.
            Assert.Equal(new[] { "DefaultTenant", "Second" }, found.Tenants.Keys);
            Assert.Equal(OrganizationId, organization.Id);
            Assert.Equal(("Second", "Enabled"), (tenant.Name, tenant.Status));
            Assert.Equal(new[] { "taskmining", "aifabric" }, tenant.TenantServiceInstances.Select(s => s.ServiceType));
            Assert.Equal("acme", (await discovery.GetOrganizationAsync()).LogicalName);
            // A client given only a handler that adds a bearer token gets the same organization.
            var signedIn = new DiscoveryClient(new PortalAuthority(new BearerHandler()), endpoints).Discovery;
            Assert.Equal("acme", (await signedIn.GetOrganizationAsync()).LogicalName);
        }

        [Fact]
        public async Task Organization_and_portal_give_tenant_details_tenants_services_and_user()
        {
            var portal = new PortalClient(_standIn.Authority, new PortalEndpoints(_standIn.Url("portal_/")));
            var organization = new OrganizationClient(_standIn.Authority, new OrganizationEndpoints(_standIn.Url("portal_/")));

            var tenants = await portal.Tenants.ListAsync(OrganizationId);
            var services = await portal.Tenants.AvailableServicesAsync(OrganizationId, "acme");
            var details = await organization.Tenants.GetTenantDetails(OrganizationId, tenants[1].Id);
#pragma warning disable CS0618
            var user = await portal.UserOrganization.GetAsync();
#pragma warning restore CS0618

            Assert.Equal(new[] { "DefaultTenant", "Second" }, tenants.Select(t => t.Name));
            Assert.True(tenants.All(t => t.IsActive));
            // Four of the tenant services for "acme" are enabled.
            Assert.Equal(4, services.Results.Count(s => s.Status == TenantServiceStatus.Enabled));
            Assert.Equal("Second", details.Name);
            Assert.Equal(InstanceServiceType.TaskMining, details.ServiceInstances.Single().ServiceType);
            Assert.Equal(("ana@acme.test", OrganizationId), (user.UserName, user.AccountUserDto.AccountGlobalId));
        }

        [Fact]
        public async Task Email_settings_are_read_for_the_organization()
        {
            // Seeds one email setting and one other key. The read below must return only the email
            // one.
            await _standIn.AdminSendAsync(HttpMethod.Put, "identity_/api/setting", "{\"partitionGlobalId\":\"" + OrganizationId +
                "\",\"settings\":[{\"key\":\"Email.Smtp.Host\",\"value\":\"smtp.acme.test\"},{\"key\":\"Other\",\"value\":\"x\"}]}");
            var identity = new IdentityClient(_standIn.Authority, new IdentityEndpoints(_standIn.Url("identity_/")));

            var settings = await identity.Settings.GetEmailSettingsAsync(OrganizationId);

            Assert.Equal(("Email.Smtp.Host", "smtp.acme.test"), (settings.Single().Key, settings.Single().Value));
        }

        [Fact]
        public async Task Licences_are_refused_and_the_caller_sees_it()
        {
            var licences = new LicenseClient(_standIn.Authority, new LicenseEndpoints(_standIn.Url("license_/")));
            // A random tenant id has no licence, so all three calls are refused with 403.
            var tenantId = Guid.NewGuid().ToString();

            var refusals = new[]
            {
                await Assert.ThrowsAsync<ApiRequestException>(() => licences.Licences.GetProductLicense(OrganizationId, tenantId, "taskmining")),
                await Assert.ThrowsAsync<ApiRequestException>(() => licences.Licences.GetProductLicenseAttributes(OrganizationId, tenantId, "taskmining")),
                await Assert.ThrowsAsync<ApiRequestException>(() => licences.AccountLicences.GetAccountLicenses(OrganizationId))
            };

            Assert.All(refusals, r => Assert.Equal(HttpStatusCode.Forbidden, r.Response.StatusCode));
        }

        [Fact]
        public async Task Ideas_are_submitted_read_and_make_the_hierarchy()
        {
            var hub = NewHub().AutomationHub;

            var schema = await hub.GetQuestionnaireSchema();
            var idea = await hub.SubmitIdea("{\"process_name\":\"Claims intake\",\"category_name\":\"Insurance\"}");

            Assert.Contains("process_name", schema.ToString());
            // The slug is the name in lower case with dashes, then the idea's id.
            Assert.Equal(("Claims intake", "claims-intake-" + idea.Id), (idea.Name, idea.Slug));
            Assert.Equal(idea.ProcessUuid, (await hub.GetIdea(idea.Id.ToString())).ProcessUuid);
            Assert.Contains((await hub.GetHierarchy()).Categories, c => c.Name == "Insurance");
            // An idea without process_name is refused, and a JSON array instead of an object gives
            // 400.
            await Assert.ThrowsAsync<ApiRequestException>(() => hub.SubmitIdea("{\"process_description\":\"no name\"}"));
            var list = await Assert.ThrowsAsync<ApiRequestException>(() => hub.SubmitIdea("[{\"process_name\":\"Claims intake\"}]"));
            Assert.Equal(HttpStatusCode.BadRequest, list.Response.StatusCode);
        }

        [Fact]
        public async Task Documents_are_uploaded_to_an_idea_and_listed()
        {
            var hub = NewHub();
            var idea = await hub.AutomationHub.SubmitIdea("{\"process_name\":\"Payroll\"}");

            var uploaded = await hub.Documents.UploadDocument(idea.Id.ToString(), new AhDocumentPayload
            {
                Submitter = "ana@acme.test", DocumentTitle = "Map", DocumentTypeId = 2,
                File = new AhFilePayload { FileName = "map.txt", Mimetype = "text/plain", FileContent = "AAECAw==", FileEncoding = "base64" }
            });
            var listed = await hub.Documents.GetDocuments(idea.Id.ToString());

            Assert.Equal((idea.Id, 4), (uploaded.Data.ProcessId, uploaded.Data.File.Filesize));
            Assert.Equal(uploaded.Data.DocumentUuid, listed.Documents.Single().DocumentUuid);
        }

        private AutomationHubClient NewHub()
        {
            return new AutomationHubClient(_standIn.Authority, new AutomationHubEndpoints(_standIn.Url("{organization}/{tenant}/automationhub_")));
        }

        /// <summary>Sends the token as the uploader app's sign-in handler does.</summary>
        private sealed class BearerHandler : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "signed-in-token");
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
