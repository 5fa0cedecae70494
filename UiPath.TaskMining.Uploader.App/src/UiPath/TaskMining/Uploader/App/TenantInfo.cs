namespace UiPath.TaskMining.Uploader.App
{
    /// <summary>
    /// The tenant chosen. It stands in this namespace, above its users, because they also import the portal client's models,
    /// which hold another TenantInfo.
    /// </summary>
    public class TenantInfo
    {
        /// <summary>
        /// The tenant's GUID, as text.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name the service URLs carry for {tenant}.
        /// </summary>
        public string LogicalName { get; set; }
    }
}
