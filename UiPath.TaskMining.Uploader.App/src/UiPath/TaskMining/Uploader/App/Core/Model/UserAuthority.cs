namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// The signed-in user, the organization and tenant chosen, and the refresh token that restores the session.
    /// </summary>
    public class UserAuthority
    {
        public string Email { get; set; }

        public string UserName { get; set; }

        public string RefreshToken { get; set; }

        public OrganizationInfo Organization { get; set; }

        public TenantInfo Tenant { get; set; }

        /// <summary>
        /// A session can be restored: a refresh token and the organization are known.
        /// </summary>
        public bool HasAuth => !string.IsNullOrEmpty(RefreshToken) && Organization != null;
    }
}
