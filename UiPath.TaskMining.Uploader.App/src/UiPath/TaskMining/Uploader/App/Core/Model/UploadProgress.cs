using System;

namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    public class UploadProgress
    {
        /// <summary>
        /// Files uploaded in this run.
        /// </summary>
        public int Uploaded { get; set; }

        /// <summary>
        /// Files of the study: the ones to upload and the ones the dataset already held.
        /// </summary>
        public int Total { get; set; }

        /// <summary>
        /// Files the dataset already held.
        /// </summary>
        public int Existing { get; set; }

        public TimeSpan Duration { get; set; }

        public bool Done { get; set; }

        public Exception Exception { get; set; }

        public bool Failed => Exception != null;

        /// <summary>
        /// Percent of the study in the dataset (0 to 100).
        /// </summary>
        public double Progress => Total > 0 ? Math.Min(100.0, 100.0 * (Uploaded + Existing) / Total) : 0;
    }
}
