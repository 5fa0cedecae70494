/*
 * Lists the kinds of file that processors read and produce, each tagged with the file extension it
 * is stored under.
 */
using UiPath.ProcessDiscovery.Queue.Interfaces.Attributes;

namespace UiPath.ProcessDiscovery.Queue.Interfaces.Enums
{
    public enum KnownFiles
    {
        [AssociatedExtension(".csv")]
        Csv,

        [AssociatedExtension(".ocr")]
        Ocr,

        /// <summary>
        /// Several members share an extension, so an extension alone cannot identify a member.
        /// </summary>
        [AssociatedExtension(".ocr")]
        OriginalOcr,

        [AssociatedExtension(".uipocr")]
        UiPathOcr,

        [AssociatedExtension(".uipocr")]
        UipOcrJson,

        [AssociatedExtension(".magmaout")]
        ComputerVision,

        [AssociatedExtension(".jpg")]
        ObfuscatedImage,

        [AssociatedExtension(".csv")]
        ClientEvents,
    }
}
