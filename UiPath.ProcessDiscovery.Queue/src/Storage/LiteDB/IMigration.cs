/*
 * A versioned, keyed step that Execute applies to a LiteDB database.
 */
using LiteDB;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB
{
    public interface IMigration
    {
        int Version { get; }

        string Key { get; }

        void Execute(ILiteDatabase database);
    }
}
