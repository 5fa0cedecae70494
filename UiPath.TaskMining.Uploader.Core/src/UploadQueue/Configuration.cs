/*
 * Holds the limits and logger factory an upload queue is built with; a MaxParallelUploads of zero
 * or less means one slot per processor.
 */
using Microsoft.Extensions.Logging;

namespace UiPath.TaskMining.Uploader.Core.UploadQueue;

public class Configuration
{
    public uint FailedFilesThreshold = 6;

    public ILoggerFactory LoggerFactory = new Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory();

    public uint MaxFileUploadAttempts = 10;

    public int MaxParallelUploads = -1;

    public uint ScheduledUploadTasksCountLimit = 250;
}
