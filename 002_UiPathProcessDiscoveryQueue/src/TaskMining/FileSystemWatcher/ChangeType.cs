namespace TaskMining.FileSystemWatcher
{
    public enum ChangeType
    {
        Created,
        Changed,
        Deleted,
        Renamed
    }
}
