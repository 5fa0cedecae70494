/*
 * Kinds of file change; Created is the only member and the default value 0.
 */
namespace TaskMining.FileSystemWatcher
{
    public enum ChangeType
    {
        Created
    }
}
