/*
 * Links an AIF dataset, by id and name, to its project by id and name; sent inside
 * UploadStartPayload.
 */
namespace UiPath.Portal.Client.TaskMining.Models
{
    public class AifDatasetMapping
    {
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }
    }
}
