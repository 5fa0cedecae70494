/*
 * Pairs a flag named IsAdded with a Screenshot.
 */
using System.Collections.Generic;

namespace UiPath.ProcessDiscovery.Queue.Storage
{
    public class AddScreenshotResult
    {
        public bool IsAdded { get; set; }
        public Screenshot Screenshot { get; set; }
    }
}
