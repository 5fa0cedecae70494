using System;
using System.IO;
using UiPath.TaskMining.Data.Abstractions;

namespace UiPath.TaskMining.Uploader.Core.Model;

/// <summary>
/// One blob cut out of a captured action zip, with the action it belongs to. Owns its stream.
/// </summary>
public class CapturedActionUploadEntry : IDisposable
{
    public CapturedActionUploadEntry(string filename, IActionIdentifier identifier, CapturedActionEntryKind kind, Stream stream)
    {
        Filename = filename;
        Identifier = identifier;
        Kind = kind;
        Stream = stream;
    }

    public string Filename { get; }

    public IActionIdentifier Identifier { get; }

    public CapturedActionEntryKind Kind { get; }

    public Stream Stream { get; }

    public void Dispose()
    {
        Stream?.Dispose();
    }

    public override string ToString() => Filename;
}
