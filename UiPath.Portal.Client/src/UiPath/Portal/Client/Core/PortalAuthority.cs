/*
 * Says how the portal is called: through a delegating handler, or with a bearer token and an
 * optional proxy. Optional organization and tenant values fill base-URI placeholders and set the
 * access level.
 */
using System;
using System.Net;
using System.Net.Http;

namespace UiPath.Portal.Client.Core
{
    public class PortalAuthority
    {
        public PortalAuthority(DelegatingHandler httpHandler, string organization = null, string tenant = null)
        {
            Organization = organization;
            Tenant = tenant;
            HttpHandler = httpHandler;
            // A delegating handler needs an inner handler to send, so a plain HttpClientHandler is
            // attached when none is set.
            if (HttpHandler != null && HttpHandler.InnerHandler == null)
            {
                HttpHandler.InnerHandler = new HttpClientHandler(); 
            }
        }

        public PortalAuthority(string token, string organization = null, string tenant = null, System.Net.WebProxy proxy = null)
        {
            AuthToken = token ?? throw new ArgumentNullException(nameof(token));
            Proxy = proxy;
            Organization = organization;
            Tenant = tenant;
        }

        public string Organization { get; }

        public string Tenant { get; }

        public DelegatingHandler HttpHandler { get; }

        public string AuthToken { get; }

        public WebProxy Proxy { get; set; }

        /// <summary>
        /// True only when both organization and tenant are blank.
        /// </summary>
        public bool IsAccountLevel => !IsOrganizationLevel && !IsTenantLevel;

        public bool IsOrganizationLevel => !string.IsNullOrWhiteSpace(Organization);

        public bool IsTenantLevel => !string.IsNullOrWhiteSpace(Tenant);
    }
}
