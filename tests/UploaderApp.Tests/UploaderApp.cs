using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ServiceStandIn;
using TaskMining.Portal.Client.Discovery;
using TaskMining.Uploader.App.Core.Helpers;
using UiPath.Portal.Client.Core;
using UiPath.TaskMining.Uploader.App;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.ViewModels;
using Xunit;

namespace UploaderApp.Tests
{
    /// <summary>
    /// The service stand-in, started in this process, and the uploader app's settings aimed at it the way the login view's
    /// custom service URL does: the app's appsettings.json rewritten from the stand-in's URL.
    /// </summary>
    public sealed class UploaderApp : IDisposable
    {
        public UploaderApp()
        {
            MonoSignatures.InstallOnMono();
            // The tests play the browser: SignInService's own opening of the sign-in page (xdg-open here) must start none.
            System.Environment.SetEnvironmentVariable("DISPLAY", null);
            System.Environment.SetEnvironmentVariable("BROWSER", "true");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Folder = Path.Combine(Path.GetTempPath(), "uploader-tests-" + Guid.NewGuid().ToString("N"));
            Server = new StandInServer(port, "acme", new[] { "DefaultTenant" }, new[] { "Invoices" }, "ana.lee@acme.test",
                Path.Combine(Folder, "blobs"));
            Server.Start();

            var settingsFile = Path.Combine(Folder, "appsettings.json");
            File.Copy("appsettings.json", settingsFile);
            AppSettingsHelper.UpdateSettingsByCustomUrl(Server.BaseUrl, settingsFile);
            Configuration = new ConfigurationBuilder()
                .AddJsonFile(settingsFile)
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["AppData:BasePath"] = Path.Combine(Folder, "app-data"),
                    ["Endpoints:AnalyzerGateway"] = Server.BaseUrl + "analyzer_/",
                    ["Limits:MinAllowedActionsToUpload"] = "2",
                    ["Limits:EnoughActionsToUpload"] = "3",
                    ["Uploading:MaxParallelUploads"] = "2",
                    ["Uploading:MaxFileUploadAttempts"] = "2"
                })
                .Build();
        }

        public string Folder { get; }

        public StandInServer Server { get; }

        public IConfiguration Configuration { get; }

        public EnvironmentConfig Environment => Configuration.GetSection("Endpoints").Get<EnvironmentConfig>();

        public SignInService SignInService(AppStore store) =>
            new SignInService(store, NullLoggerProvider.Instance, NullLogger<SignInService>.Instance, Configuration);

        /// <summary>
        /// Signs in as the login view does, through SignInService (OIDC hybrid flow against the stand-in's identity server);
        /// the test plays the browser and the second copy of the app.
        /// </summary>
        public async Task<AppStore> SignInAsync()
        {
            var store = new AppStore();
            var startUrl = new TaskCompletionSource<string>();
            var signingIn = SignInService(store).SignInAsync(url => startUrl.TrySetResult(url), Configuration.GetSection("Auth").Get<AuthConfig>());

            // The browser: the stand-in signs the user in at once and sends it to the app's URL scheme.
            string redirect;
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                redirect = (await browser.GetAsync(await startUrl.Task)).Headers.Location.OriginalString;
            }

            // The copy of the app that the URL scheme starts (App.Main with --oidc=) hands the answer over.
            await new OidcCallbackManager(new AuthorizeResponse(redirect).State).RunClient(redirect);
            var result = await signingIn;
            Assert.True(result.Successful, result.ErrorMessage);

            // As LoginViewModel goes on: the organization from discovery, the user from the access token's claims.
            store.HttpHandler = result.HttpClientHandler;
            var endpoints = new DiscoveryEndpoints(Environment.DiscoveryService);
            var discovery = new DiscoveryClient(new PortalAuthority(result.HttpClientHandler), endpoints).Discovery;
            var organizationUrl = new Uri(endpoints.BaseUri).MakeRelativeUri(new Uri((await discovery.GetServiceDiscoveryAsync()).OrganizationUrl));
            var organization = await discovery.GetOrganizationInfoAsync(organizationUrl.ToString());
            var claims = new JwtSecurityTokenHandler().ReadJwtToken(result.HttpClientHandler.AccessToken).Claims
                .ToLookup(c => c.Type, c => c.Value).ToDictionary(c => c.Key, c => string.Join(" ", c));
            store.UseAuthority(new UserAuthority
            {
                Email = claims["email"],
                UserName = claims["first_name"] + " " + claims["last_name"],
                RefreshToken = result.HttpClientHandler.RefreshToken,
                Organization = new OrganizationInfo { Id = organization.Id, LogicalName = organization.LogicalName }
            });
            return store;
        }

        /// <summary>
        /// Signs in and takes the tenant that the tenant view pre-selects, as its Continue command does.
        /// </summary>
        public async Task<AppStore> SignInToTenantAsync()
        {
            var store = await SignInAsync();
            var tenants = new SelectTenantViewModel(store, Configuration, null, NullLogger<SelectTenantViewModel>.Instance);
            await tenants.InitializeAsync();
            store.UseTenant(new TenantInfo { Id = tenants.SelectedTenant.Id, LogicalName = tenants.SelectedTenant.LogicalName });
            return store;
        }

        public void Dispose()
        {
            new AppStore().UseAuthority(null);
            Server.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("uploader")]
    public class UploaderCollection : ICollectionFixture<UploaderApp>
    {
    }
}
