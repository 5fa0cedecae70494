using System.IO;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.Core.Extensions;

public static class StreamExtensions
{
    /// <summary>
    /// Reads the stream from its current position to its end.
    /// </summary>
    public static async Task<byte[]> ReadAsBytesAsync(this Stream stream)
    {
        using (var memoryStream = new MemoryStream())
        {
            await stream.CopyToAsync(memoryStream);
            return memoryStream.ToArray();
        }
    }
}
