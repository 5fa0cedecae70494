namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// A tenant row of the tenant choice.
    /// </summary>
    public class TenantModel
    {
        public string Id { get; set; }

        /// <summary>
        /// The name shown.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The name the service URLs carry for {tenant}.
        /// </summary>
        public string LogicalName { get; set; }

        public bool TaskMiningEnabled { get; set; }

        public bool AiFabricEnabled { get; set; }

        public bool IsActive { get; set; }
    }
}
