using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace UiPath.TaskMining.Uploader.Core.Extensions;

public static class ZipArchiveExtensions
{
    private const int CopyBufferSize = 81920;

    /// <summary>
    /// The first entry whose name ends with the extension (any case), or null.
    /// </summary>
    public static ZipArchiveEntry FirstWithExtension(this IEnumerable<ZipArchiveEntry> entries, string extension)
    {
        return entries.FirstOrDefault(e => e.Name.HasExtension(extension));
    }

    /// <summary>
    /// A copy of the entry's content in memory, at position 0.
    /// </summary>
    public static async Task<MemoryStream> ToMemoryStreamAsync(this ZipArchiveEntry entry, CancellationToken cancellation = default)
    {
        var memoryStream = new MemoryStream();
        using (var entryStream = entry.Open())
        {
            await entryStream.CopyToAsync(memoryStream, CopyBufferSize, cancellation);
        }

        memoryStream.Position = 0;
        return memoryStream;
    }

    /// <summary>
    /// A new zip, in memory and at position 0, holding copies of the entries under the same names.
    /// </summary>
    public static async Task<Stream> ToNewZipStreamAsync(this IEnumerable<ZipArchiveEntry> entries)
    {
        var memoryStream = new MemoryStream();
        using (var newZip = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
        {
            foreach (var entry in entries)
            {
                var newEntry = newZip.CreateEntry(entry.FullName);
                newEntry.LastWriteTime = entry.LastWriteTime;

                using (var source = entry.Open())
                using (var target = newEntry.Open())
                {
                    await source.CopyToAsync(target, CopyBufferSize);
                }
            }
        }

        memoryStream.Position = 0;
        return memoryStream;
    }
}
