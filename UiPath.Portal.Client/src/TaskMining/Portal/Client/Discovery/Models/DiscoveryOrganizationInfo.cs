namespace TaskMining.Portal.Client.Discovery.Models
{
    /// <summary>
    /// Represents an organization to the service discovery API.
    /// </summary>
    public class DiscoveryOrganizationInfo
    {
        /// <summary>
        /// Id is a string here, unlike the Guid Id of DiscoveryOrganization.
        /// </summary>
        public string Id { get; set; }

        public string Name { get; set; }

        public string LogicalName { get; set; }
    }
}
