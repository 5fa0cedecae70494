/*
 * Carries the kind of file change, set once by its constructor.
 */
namespace TaskMining.FileSystemWatcher
{
    public class FileChangedEvent
    {
        public FileChangedEvent(ChangeType changeType)
        {
            ChangeType = changeType;
        }

        public ChangeType ChangeType { get; }
    }
}
