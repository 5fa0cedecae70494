/*
 * Gives a processor its input: the image and its id, input files looked up by kind, and new
 * temporary files.
 */
using System.Drawing;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IProcessingContext
    {
        Bitmap InputImage { get; }

        string InputImageId { get; }

        IFileStreamHandle CreateTempFile();

        IFileStreamHandle GetInputFile(KnownFiles key);
    }
}
