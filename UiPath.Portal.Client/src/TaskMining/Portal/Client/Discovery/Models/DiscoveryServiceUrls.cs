namespace TaskMining.Portal.Client.Discovery.Models
{
    /// <summary>
    /// Represents the service URLs into the service discovery API.
    /// </summary>
    public class DiscoveryServiceUrls
    {
        /// <summary>
        /// Each URL stays null unless assigned; nothing here checks its form.
        /// </summary>
        public string LicenseUrl { get; set; }

        public string LicenseProductsUrl { get; set; }

        public string LeaseUrl { get; set; }
    }
}
