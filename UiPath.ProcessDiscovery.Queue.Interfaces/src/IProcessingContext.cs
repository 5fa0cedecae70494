using System.Collections.Generic;
using System.Drawing;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IProcessingContext
    {
        Bitmap InputImage { get; }

        string InputImageId { get; }

        IFileStreamHandle InputImageFileHandle { get; }

        IFileStreamHandle CreateTempFile();

        IFileStreamHandle GetInputFile(KnownFiles key);

        IReadOnlyCollection<(string name, IFileStreamHandle handle)> InputFiles { get; }

        IReadOnlyDictionary<KnownMetadata, object> Metadata { get; }

        object GetMetadata(KnownMetadata key);
    }
}
