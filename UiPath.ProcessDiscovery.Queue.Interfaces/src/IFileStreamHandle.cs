/*
 * Hands out a file's content as a stream on request.
 */
using System.IO;

namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public interface IFileStreamHandle
    {
        Stream GetStream();
    }
}
