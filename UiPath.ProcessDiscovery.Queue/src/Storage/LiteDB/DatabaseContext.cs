/*
 * Wraps one LiteDB database that is opened lazily on first use, and serializes every public
 * operation through a single lock. Execute and Fetch run a caller's delegate and turn any
 * exception it throws into a failed Result. The two ExecuteInTransaction overloads also begin a
 * transaction, commit when the delegate returns, and roll back when it throws. Under Mono the data
 * and log files are opened as unbuffered streams; elsewhere the connection string goes straight to
 * LiteDatabase. Dispose releases the database only if it was ever opened.
 */
using System;
using System.Collections.Generic;
using LiteDB;
using TaskMining.Common;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB
{
    public class DatabaseContext : IDisposable
    {
        /// <summary>
        /// Kept so the database can be opened later, on first use, rather than in the constructor.
        /// </summary>
        private readonly ConnectionString _connectionString;
        /// <summary>
        /// The value is first requested from GetDatabase, which every caller reaches inside the
        /// lock.
        /// </summary>
        private readonly Lazy<ILiteDatabase> _db;
        /// <summary>
        /// Makes later Dispose calls return at once.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Guards every database call, so delegates from different threads never run against the
        /// database at the same time.
        /// </summary>
        private readonly object _locker = new object();

        public DatabaseContext(ConnectionString connectionString)
        {
            _connectionString = connectionString;
            _db = new Lazy<ILiteDatabase>(LoadDatabase);
        }

        /// <summary>
        /// Mono is detected by probing for the Mono.Runtime type. Both branches set UtcDate, so
        /// dates come back as UTC, and CheckpointSize 100, so the log is folded into the data file
        /// once it reaches 100 pages.
        /// </summary>
        private ILiteDatabase LoadDatabase()
            => Type.GetType("Mono.Runtime") != null ? LoadUnbufferedDatabase() : new LiteDatabase(_connectionString, BsonMapper.Global)
            {
                UtcDate = true,
                CheckpointSize = 100
            };

        // Mono's FileStream holds a write of exactly its buffer size (one LiteDB page) until the next write, so the last
        // committed transaction is lost when the process ends without closing the database: there, open the files unbuffered
        private ILiteDatabase LoadUnbufferedDatabase()
        {
            // On this path only Filename is taken from the connection string.
            var file = _connectionString.Filename;
            // The log path inserts "-log" before the extension, e.g. /data/queue.db gives
            // /data/queue-log.db. The ?? "" covers GetDirectoryName returning null for a root
            // path.
            var logFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(file) ?? "",
                System.IO.Path.GetFileNameWithoutExtension(file) + "-log" + System.IO.Path.GetExtension(file));
            // A buffer size of 1 turns off FileStream buffering, and ReadWrite|Delete sharing lets
            // other handles open or delete the files while they stay open here.
            System.IO.Stream Open(string path) => new System.IO.FileStream(path, System.IO.FileMode.OpenOrCreate,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete, 1);
            // The same mapper and options as the non-Mono branch, so only the way the files are
            // opened differs.
            return new LiteDatabase(Open(file), BsonMapper.Global, Open(logFile)) { UtcDate = true, CheckpointSize = 100 };
        }

        /// <summary>
        /// No explicit transaction is begun. Writes the delegate completed before throwing are not
        /// undone here, and the exception is returned inside the failed Result.
        /// </summary>
        public Result Execute(Action<ILiteDatabase> action)
        {
            lock (_locker)
            {
                // Called inside the lock but outside the try, so an error while opening the
                // database surfaces as an exception rather than as a failed Result.
                var db = GetDatabase();
                try
                {
                    action(db);
                    return Result.Success();
                }
                catch (Exception e)
                {
                    return Result.Failure($"Failed to apply data on database.", e);
                }
            }
        }
        
        /// <summary>
        /// Like Execute, but wraps the delegate's return value in a successful Result&lt;T&gt;.
        /// </summary>
        public Result<T> Fetch<T>(Func<ILiteDatabase, T> action)
        {
            lock (_locker)
            {
                var db = GetDatabase();
                try
                {
                    var result = action(db);
                    return Result.Success(result);
                }
                catch (Exception e)
                {
                    return Result.Failure<T>($"Failed to fetch data from database.", e);
                }
            }
        }

        public Result ExecuteInTransaction(Action<ILiteDatabase> action)
        {
            lock (_locker)
            {
                var db = GetDatabase();
                // A false from BeginTrans returns a failure before the delegate runs, so nothing
                // is written.
                if (!db.BeginTrans())
                {
                    return Result.Failure($"Failed to take transaction on database");
                }

                try
                {
                    action(db);
                    // When Commit returns false, that failure is returned as is, with no Rollback
                    // call.
                    if (db.Commit())
                    {
                        return Result.Success();
                    }

                    return Result.Failure($"Failed to commit changes to database");
                }
                catch (Exception e)
                {
                    // The exception is attached in both cases; only the message says whether the
                    // rollback succeeded.
                    if (db.Rollback())
                    {
                        return Result.Failure($"Failed to apply changes to database, all changes were rolled back.", e);
                    }
                    return Result.Failure($"Failed to apply changes to database, FAILED TO ROLLBACK CHANGES.", e);
                }
            }
        }

        /// <summary>
        /// Same flow as the non-generic overload, but returns the delegate's value. Here the
        /// exception is formatted into the message text rather than passed as a separate argument.
        /// </summary>
        public Result<T> ExecuteInTransaction<T>(Func<ILiteDatabase, T> action)
        {
            lock (_locker)
            {
                var db = GetDatabase();
                if (!db.BeginTrans())
                {
                    return Result.Failure<T>($"Failed to take transaction on database");
                }

                try
                {
                    var result = action(db);
                    if (db.Commit())
                    {
                        return Result.Success(result);
                    }

                    return Result.Failure<T>($"Failed to commit changes to database");
                }
                catch (Exception e)
                {
                    if (db.Rollback())
                    {
                        return Result.Failure<T>($"Failed to apply changes to database, all changes were rolled back. Error: {e}");
                    }

                    return Result.Failure<T>($"Failed to apply changes to database, FAILED TO ROLLBACK CHANGES. Error: {e}");
                }
            }
        }

        /// <summary>
        /// The only path to the lazy instance, so the database opens on the first Execute, Fetch or
        /// transaction call.
        /// </summary>
        private ILiteDatabase GetDatabase()
        {
            return _db.Value;
        }
        
        public void Dispose()
        {
            // Checked before taking the lock, so repeated calls are cheap.
            if (_disposed)
            {
                return;
            }

            lock (_locker)
            {
                // Checking IsValueCreated avoids opening the database just to dispose it when it
                // was never used.
                if (_db.IsValueCreated)
                {
                    _db.Value.Dispose();
                }
                _disposed = true;
            }
        }
    }
}
