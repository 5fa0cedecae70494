/*
 * Models Identity settings as a JSON array of key/value records and names the SMTP email keys that
 * GetEmailSettingsAsync requests.
 */
namespace TaskMining.Portal.Client.Identity.Models
{
    using System;
    using System.Collections.Generic;

    public class IdentitySettingsNameValuePair
    {
        public int Id { get; set; }

        public string Key { get; set; }

        public string Value { get; set; }

        public Guid PartitionGlobalId { get; set; }

        /// <summary>
        /// Nullable, so a missing or null user id stays null rather than becoming Guid.Empty.
        /// </summary>
        public Guid? UserId { get; set; }
    }

    /// <summary>
    /// Deriving from List lets a top-level JSON array deserialize straight into this type, with no
    /// wrapper object.
    /// </summary>
    public class IdentitySettingsResponse : List<IdentitySettingsNameValuePair>
    {
    }

    /// <summary>
    /// Provides (incomplete) list of Identity settings which known to the uploader.
    /// </summary>
    public static class KnownIdentitySettings
    {
        /// <summary>
        /// Setting key strings as Identity stores them; a new key is only requested if it is also
        /// added to EmailSettingKeys below.
        /// </summary>
        public const string Host = @"Email.Smtp.Host";

        public const string Port = @"Email.Smtp.Port";

        public const string UserName = @"Email.Smtp.UserName";

        public const string Password = @"Email.Smtp.Password";

        public const string Domain = @"Email.Smtp.Domain";

        public const string FromEmail = @"Email.Smtp.FromEmail";

        public const string FromDisplayName = @"Email.Smtp.FromDisplayName";

        public const string EnableSsl = @"Email.Smtp.EnableSsl";

        public const string UseDefaultCredentials = @"Email.Smtp.UseDefaultCredentials";

        /// <summary>
        /// An array of Email setting keys that can be requested from IS.
        /// </summary>
        public static readonly string[] EmailSettingKeys = new string[]
        {
            Domain,
            EnableSsl,
            FromDisplayName,
            FromEmail,
            Host,
            Password,
            Port,
            UseDefaultCredentials,
            UserName
        };
    }
}
