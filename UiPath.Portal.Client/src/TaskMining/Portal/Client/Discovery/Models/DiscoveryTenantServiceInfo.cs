/*
 * One service instance entry listed by a DiscoveryTenantInfo, with its type and its addresses.
 */
namespace TaskMining.Portal.Client.Discovery.Models
{
    public class DiscoveryTenantServiceInfo
    {
        public string ServiceType { get; set; }

        public string Url { get; set; }

        public string FriendlyUrl { get; set; }
    }
}
