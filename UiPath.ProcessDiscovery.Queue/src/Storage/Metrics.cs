/*
 * Plain mutable counters, all starting at zero: five 32-bit screenshot counts and one data size.
 */
using System.Collections.Generic;

namespace UiPath.ProcessDiscovery.Queue.Storage
{
    public class Metrics
    {
        public uint NumberOfScreenshots;
        public uint NumberOfProcessedScreenshots;
        public uint NumberOfUploadedScreenshots;
        public uint NumberOfSkippedProcessingScreenshots;
        public uint NumberOfSkippedUploadScreenshots;
        /// <summary>
        /// Uses ulong, unlike the uint counts, so larger totals fit.
        /// </summary>
        public ulong ProcessedDataSize;
    }
}
