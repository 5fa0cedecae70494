/*
 * Filter and paging settings for entity listings, with factories that ask for everything at once
 * for a company, for a tenant, or with no scope.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class EntityQuery
    {
        public Guid? CompanyId { get; set; }
        public Guid? TenantId { get; set; }

        public Guid? ProjectId { get; set; }
        public bool DeactivatedOnly { get; set; }

        public string SearchTerm { get; set; }

        public bool HasSearchTerm
        {
            get
            {
                // False for null, empty or whitespace-only search terms.
                return !string.IsNullOrWhiteSpace(this.SearchTerm);
            }
        }

        public int Skip { get; set; }

        /// <summary>
        /// Defaults to 100 items per page; every factory below overrides it with int.MaxValue.
        /// </summary>
        public int Take { get; set; } = 100;

        public EntityOrder Order { get; set; }

        public static EntityQuery AllForCompany(Guid companyId)
        {
            return new EntityQuery
            {
                CompanyId = companyId,
                Skip = 0,
                Take = int.MaxValue
            };
        }

        /// <summary>
        /// Leaves CompanyId null, so only the tenant scopes this query.
        /// </summary>
        public static EntityQuery AllForTenant(Guid tenantId)
        {
            return new EntityQuery
            {
                TenantId = tenantId,
                Skip = 0,
                Take = int.MaxValue
            };
        }

        /// <summary>
        /// Sets no company or tenant, so only Skip and Take differ from a default query.
        /// </summary>
        public static EntityQuery All()
        {
            return new EntityQuery
            {
                CompanyId = null,
                Skip = 0,
                Take = int.MaxValue
            };
        }
    }
}
