/*
 * Body for RequestUploadStartAsync. StudyId is nullable, so a start can be requested without one;
 * the uploader version travels along.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class UploadStartPayload
    {
        public Guid ProjectId { get; set; }
        public Guid? StudyId { get; set; }

        public AifDatasetMapping AifDataset { get; set; }
        
        public string UploaderVersion { get; set; }
    }
}
