/*
 * Deserialization shape for the user organization info returned by UserOrganizationApiResource,
 * with the account details nested in Account. No JSON attributes are declared, so JSON properties
 * bind by the C# property names.
 */
using System;

namespace UiPath.Portal.Client.Models
{
    public class UserOrganizationResponse
    {
        public string AccountRoleType { get; set; }
        public Account AccountUserDto { get; set; }
        public string EmailId { get; set; }
        public int Id { get; set; }
        public string UserGlobalId { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Group ids are nullable, so a null entry in the JSON array is kept as null rather than
        /// failing the parse.
        /// </summary>
        public Guid?[] Groups { get; set; }
        public DateTime UserCreatedOn { get; set; }

        public class Account
        {
            public string AccountGlobalId { get; set; }
            public string AccountLanguage { get; set; }
            public string AccountLogicalName { get; set; }
            public string AccountType { get; set; }
            public string CompanyEmail { get; set; }
            public string CompanyName { get; set; }
            public bool ConcurrentLicenseOpted { get; set; }
            public string Country { get; set; }
            public DateTime CreatedOn { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public int Id { get; set; }
            public string LicenseCode { get; set; }
        }
    }
}
