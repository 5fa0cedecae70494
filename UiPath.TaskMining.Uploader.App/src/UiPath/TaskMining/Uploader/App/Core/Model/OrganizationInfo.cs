namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    public class OrganizationInfo
    {
        /// <summary>
        /// The organization's GUID, as text.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name the service URLs carry for {organization}.
        /// </summary>
        public string LogicalName { get; set; }
    }
}
