/*
 * Signs in through the shared fixture, then checks that a new AppStore sees the saved authority
 * once the portal settings are reloaded. A new SignInService must restore a session whose handler
 * can call discovery, and restoring must fail once the stored refresh token is replaced.
 */
using System.Threading.Tasks;
using TaskMining.Portal.Client.Discovery;
using UiPath.Portal.Client.Core;
using UiPath.TaskMining.Uploader.App.Core.Services;
using Xunit;

namespace UploaderApp.Tests
{
    [Collection("uploader")]
    public class SignInTests
    {
        private readonly UploaderApp _app;

        public SignInTests(UploaderApp app)
        {
            _app = app;
        }

        [Fact]
        public async Task Signs_in_then_restores_the_session_from_the_store()
        {
            var signedIn = await _app.SignInAsync();
            Assert.Equal("ana.lee@acme.test", signedIn.Email);
            Assert.Equal("ana lee", signedIn.Authority.UserName);

            // Reloading the settings before building the new AppStore makes the store read the
            // persisted authority rather than values cached in this process.
            UiPath.TaskMining.Uploader.App.Settings.Portal.Default.Reload();
            var store = new AppStore();
            Assert.True(store.Authority.HasAuth);
            Assert.Equal("acme", store.Authority.Organization.LogicalName);

            var restored = await _app.SignInService(store).RestoreSessionAsync();
            Assert.True(restored.Successful, restored.ErrorMessage);
            var discovery = new DiscoveryClient(new PortalAuthority(restored.HttpClientHandler), new DiscoveryEndpoints(_app.Environment.DiscoveryService));
            Assert.Equal("acme", (await discovery.Discovery.GetOrganizationInfoAsync("organization")).LogicalName);

            // A refresh token the server never issued makes session restoration fail.
            store.Authority.RefreshToken = "revoked";
            Assert.False((await _app.SignInService(store).RestoreSessionAsync()).Successful);
        }
    }
}
