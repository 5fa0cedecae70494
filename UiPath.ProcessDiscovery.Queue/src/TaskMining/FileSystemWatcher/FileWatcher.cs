/*
 * Wraps a file system watcher on a path. Each Created event becomes an onChanged call carrying
 * only ChangeType.Created, without the file's name. Each Error event is passed straight to
 * onError.
 */
using System;
using System.IO;
using System.IO.Abstractions;

namespace TaskMining.FileSystemWatcher
{
    public class FileWatcher
    {
        public IFileSystemWatcher Create(IFileSystem fileSystem, string path, Action<FileChangedEvent> onChanged, Action<ErrorEventArgs> onError)
        {
            var watcher = fileSystem.FileSystemWatcher.CreateNew(path);

            watcher.Created += (_, e) => onChanged(new FileChangedEvent(ChangeType.Created));
            watcher.Error += (_, e) => onError(e);

            return watcher;
        }
    }
}
