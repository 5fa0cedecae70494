/*
 * Body for ReportUploadStatusAsync: count and total size of uploaded files for one study in a
 * project.
 */
using System;

namespace UiPath.Portal.Client.TaskMining.Models
{
    public class UploadStatusPayload
    {
        public Guid ProjectId { get; set; }
        public Guid StudyId { get; set; }

        public int UploadedFiles { get; set; }

        public long SizeOfUploadedFiles { get; set; }
    }
}
