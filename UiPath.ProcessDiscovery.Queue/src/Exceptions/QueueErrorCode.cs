/*
 * Error codes of the queue; Unknown, declared first, is 0, so an unset QueueErrorCode field holds
 * it.
 */
namespace UiPath.ProcessDiscovery.Queue.Exceptions
{
    public enum QueueErrorCode
    {
        Unknown,
        ConfigurationFileNotFound,
        FailedToParseConfigurationFile,
        AnotherInstanceDetected,
        ProcessingFailed,
        FailedProcessorsInitialization,
        TooManyFilesSkipped,
        ArchivingFolderPathNotFound
    }
}
