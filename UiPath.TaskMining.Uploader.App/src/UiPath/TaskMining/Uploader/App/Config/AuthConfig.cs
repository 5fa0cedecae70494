namespace UiPath.TaskMining.Uploader.App.Config
{
    /// <summary>
    /// The "Auth" section: the identity server and the client that signs in through it (OIDC hybrid flow).
    /// </summary>
    public class AuthConfig
    {
        public string IdentityService { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// Space-separated; offline_access gives the refresh token that restores the session.
        /// </summary>
        public string Scopes { get; set; }
    }
}
