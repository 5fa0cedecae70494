using System.Configuration;
using UiPath.TaskMining.Uploader.App.Core.Model;

namespace UiPath.TaskMining.Uploader.App.Settings
{
    /// <summary>
    /// The per-user settings of the portal session (the framework's user settings file): the signed-in user, the
    /// organization and tenant chosen, and the refresh token.
    /// </summary>
    public sealed class Portal : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance, wrapped by Synchronized so that property reads and writes from
        /// different threads go through the framework's synchronized wrapper.
        /// </summary>
        public static Portal Default { get; } = (Portal)Synchronized(new Portal());

        [UserScopedSetting]
        public string Email
        {
            get => (string)this[nameof(Email)];
            set => this[nameof(Email)] = value;
        }

        [UserScopedSetting]
        public string UserName
        {
            get => (string)this[nameof(UserName)];
            set => this[nameof(UserName)] = value;
        }

        [UserScopedSetting]
        public string RefreshToken
        {
            get => (string)this[nameof(RefreshToken)];
            set => this[nameof(RefreshToken)] = value;
        }

        [UserScopedSetting]
        public string OrganizationId
        {
            get => (string)this[nameof(OrganizationId)];
            set => this[nameof(OrganizationId)] = value;
        }

        [UserScopedSetting]
        public string OrganizationLogicalName
        {
            get => (string)this[nameof(OrganizationLogicalName)];
            set => this[nameof(OrganizationLogicalName)] = value;
        }

        [UserScopedSetting]
        public string TenantId
        {
            get => (string)this[nameof(TenantId)];
            set => this[nameof(TenantId)] = value;
        }

        [UserScopedSetting]
        public string TenantLogicalName
        {
            get => (string)this[nameof(TenantLogicalName)];
            set => this[nameof(TenantLogicalName)] = value;
        }

        /// <summary>
        /// The stored authority, or null when nobody signed in.
        /// </summary>
        public UserAuthority GetAuthorityFromSettings()
        {
            // Email marks a stored sign-in: when it is null or empty the result is null, even if
            // the other fields still hold values.
            if (string.IsNullOrEmpty(Email))
            {
                return null;
            }

            return new UserAuthority
            {
                Email = Email,
                UserName = UserName,
                RefreshToken = RefreshToken,
                Organization = string.IsNullOrEmpty(OrganizationId)
                    ? null
                    : new OrganizationInfo { Id = OrganizationId, LogicalName = OrganizationLogicalName },
                Tenant = string.IsNullOrEmpty(TenantId)
                    ? null
                    : new TenantInfo { Id = TenantId, LogicalName = TenantLogicalName }
            };
        }

        /// <summary>
        /// The authority must not be null. A null Organization or Tenant clears both of its stored
        /// fields instead of keeping older values.
        /// </summary>
        public void PersistAuthority(UserAuthority authority)
        {
            Email = authority.Email;
            UserName = authority.UserName;
            RefreshToken = authority.RefreshToken;
            OrganizationId = authority.Organization?.Id;
            OrganizationLogicalName = authority.Organization?.LogicalName;
            TenantId = authority.Tenant?.Id;
            TenantLogicalName = authority.Tenant?.LogicalName;
            // Save writes every value to the user settings file; without it the changes last only
            // for this run.
            Save();
        }
    }
}
