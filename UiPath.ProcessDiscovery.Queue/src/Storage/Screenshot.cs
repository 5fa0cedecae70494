/*
 * Read-only record of a screenshot: a typed storage reference, an id and a capture time, all set
 * once by the constructor.
 */
using System;
using System.Collections.Generic;

namespace UiPath.ProcessDiscovery.Queue.Storage
{
    public class Screenshot
    {
        public readonly QueueStorageEntityRef<Screenshot> EntityRef;
        public readonly string ScreenshotId;
        public readonly DateTime CapturedAt;

        /// <summary>
        /// Stores the arguments as given, with no checks, so null values pass through.
        /// </summary>
        public Screenshot(QueueStorageEntityRef<Screenshot> entityRef, string screenshotId, DateTime capturedAt)
        {
            EntityRef = entityRef;
            ScreenshotId = screenshotId;
            CapturedAt = capturedAt;
        }
    }
}
