/*
 * Keys for metadata values, such as the packed size recorded on a queue item.
 */
namespace UiPath.ProcessDiscovery.Queue.Interfaces.Enums
{
    public enum KnownMetadata
    {
        ScreenshotSize,
    }
}
