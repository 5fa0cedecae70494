/*
 * Holds the application's shared session state: the signed-in authority with its email,
 * organization, tenant and refresh token, the token-refreshing HTTP handler, and the chosen
 * directory, study, projects and upload context. Authority changes go through UseAuthority, which
 * by default writes them to Settings.Portal.Default, or resets and saves those settings when the
 * authority is null. The constructor restores a saved authority and persists it again.
 * UseOrganization and UseTenant edit the current Authority in place, so an authority must be set
 * first. Assigning HttpHandler subscribes to its TokenRefreshed event, so each refreshed refresh
 * token is copied into Authority and persisted.
 */
using System;
using UiPath.Portal.Client.AiFabric.Models;
using UiPath.Portal.Client.Models;
using UiPath.Portal.Client.TaskMining.Models;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Settings;
using IdentityModel.OidcClient;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class AppStore
    {
        private const string AuthorityNotInitialized = "Authority is not initialized, provide authority before providing tenant";
        private RefreshTokenDelegatingHandler _httpHandler;

        public AppStore()
        {
            UserAuthority configAuthority = Settings.Portal.Default.GetAuthorityFromSettings();

            if (configAuthority != null)
            {
                UseAuthority(configAuthority);
            }
        }

        public string Email { get; private set; }

        public UserAuthority Authority { get; private set; }

        public RefreshTokenDelegatingHandler HttpHandler
        {
            get => _httpHandler;
            // The old handler is unsubscribed before the swap so that a replaced handler can no
            // longer overwrite Authority; assigning the same handler again still leaves exactly
            // one subscription.
            set
            {
                // unbind existing token-refreshed event handler
                if (_httpHandler != null)
                {
                    _httpHandler.TokenRefreshed -= OnTokenRefreshed;
                }
                _httpHandler = value;
                if (_httpHandler != null)
                {
                    _httpHandler.TokenRefreshed += OnTokenRefreshed;
                }
            }
        }

        public string Directory { get; set; }

        public string StudyName { get; set; }

        public StartUploadInfo UploadContext { get; set; }

        public string PreviousEmail { get; set; }

        public IDirectorySource UploadSource { get; set; }

        public Dataset Dataset { get; set; }

        public Tenant Tenant { get; set; }

        public UiPath.Portal.Client.TaskMining.Models.Project TaskMiningProject { get; set; }

        public UiPath.Portal.Client.AiFabric.Models.Project AifProject { get; set; }

        public UploadQueueContext UploadQueueContext { get; set; }

        public AppStore UseAuthority(UserAuthority authority) => UseAuthority(authority, true);

        /// <summary>
        /// With persist false only the in-memory Email and Authority change. Email always mirrors
        /// the authority's email, so a null authority clears it.
        /// </summary>
        public AppStore UseAuthority(UserAuthority authority, bool persist)
        {
            Email = authority?.Email;
            Authority = authority;

            if (persist && authority == null)
            {
                Settings.Portal.Default.Reset();
                Settings.Portal.Default.Save();
            }

            if (persist && authority != null)
            {
                Settings.Portal.Default.PersistAuthority(authority);
            }

            return this;
        }

        public AppStore UseOrganization(OrganizationInfo organization)
        {
            ThrowIfAuthorityNotInitialized();

            // The organization is written into the existing Authority object, and UseAuthority
            // then persists the whole authority again.
            Authority.Organization = organization;
            return UseAuthority(Authority);
        }

        public AppStore UseTenant(Tenant tenant)
        {
            ThrowIfAuthorityNotInitialized();

            return UseTenant(new TenantInfo { Id = tenant.Id, LogicalName = tenant.Name });
        }

        public AppStore UseTenant(TenantInfo tenant)
        {
            ThrowIfAuthorityNotInitialized();

            // A new TenantInfo is stored so that later changes to the caller's object do not reach
            // the persisted authority.
            Authority.Tenant = new TenantInfo { Id = tenant.Id, LogicalName = tenant.LogicalName };
            return UseAuthority(Authority);
        }

        private void ThrowIfAuthorityNotInitialized()
        {
            if (Authority == null)
            {
                throw new InvalidOperationException(AuthorityNotInitialized);
            }
        }

        /// <summary>
        /// Runs on each TokenRefreshed event of the current handler and saves the new refresh
        /// token, so a session restored later starts from it.
        /// </summary>
        private void OnTokenRefreshed(object sender, TokenRefreshedEventArgs e)
        {
            Authority.RefreshToken = _httpHandler.RefreshToken;
            UseAuthority(Authority);
        }
    }
}
