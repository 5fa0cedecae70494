/*
 * Pairs a queue item with its file and reads the id and capture time from the item's screenshot.
 */
using System;
using System.IO.Abstractions;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace UiPath.ProcessDiscovery.Queue.DataUpload
{
    public class TransportingData
    {
        public TransportingData(QueueItem item, IFileInfo file)
        {
            Item = item;
            File = file;
        }

        public QueueItem Item { get; }

        public IFileInfo File { get; }

        /// <summary>
        /// Reads Item.Screenshot on each call, so a null item or screenshot throws here.
        /// </summary>
        public string Id => Item.Screenshot.ScreenshotId;

        public DateTime CapturedAt => Item.Screenshot.CapturedAt;
    }
}
