/*
 * Brings a LiteDB database up to the newest migration. Inside one transaction it reads the stored
 * user version, runs each migration with a higher Version in ascending order, and inserts a record
 * for each into the migrations collection. Only after that transaction commits does a separate
 * Execute call write the last applied version as the database's UserVersion.
 */
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage.LiteDB
{
    public class MigrationRunner
    {
        public IReadOnlyCollection<IMigration> Migrations { get; }
        public ILogger<MigrationRunner> Logger { get; }

        public MigrationRunner(IEnumerable<IMigration> migrations, ILogger<MigrationRunner> logger)
        {
            // The sequence is copied to a list once, so later reads never enumerate the caller's
            // sequence again.
            Migrations = migrations.ToList();
            Logger = logger;
        }

        public Result ExecuteMigrations(DatabaseContext ctx)
        {
            // Declared outside the lambda so the version reached inside the transaction is still
            // available afterwards to be written.
            int dbVersion = 0;
            var transResult = ctx.ExecuteInTransaction(db =>
            {
                dbVersion = db.UserVersion;
                var currentVersion = dbVersion;
                // Filters on the starting version. Example: stored version 2 with migrations 1 to
                // 4 runs 3 and then 4, in that order, whatever the order they were registered in.
                var toApply = Migrations.Where(x => currentVersion < x.Version).OrderBy(x => x.Version).ToList();
                
                Logger.LogInformation($"Migrations started. Database version: '{dbVersion}'");
                var migrationsColl = db.GetCollection<DbMigration>(DbMigration.DbCollectionName);
                foreach (var migration in toApply)
                {
                    Logger.LogInformation($"Migration '{migration.Key}' started");
                    // Each migration runs inside the one transaction, so a throw from any of them
                    // rolls back every earlier migration and its record too.
                    migration.Execute(db);
                    // After each step this holds the last applied version; when nothing applies it
                    // keeps the stored value, and the later write leaves it unchanged.
                    dbVersion = migration.Version;
                    migrationsColl.Insert(new DbMigration
                    {
                        Key = migration.Key,
                        Applied = QueueDateHelper.GetCurrentDateTime()
                    });
                    Logger.LogInformation($"Migration '{migration.Key}' done");
                }
            });

            if (transResult.IsSuccess)
            {
                // Runs only after a successful commit, so a failed run keeps the old version, and
                // the same migrations are selected again on the next call.
                ctx.Execute(db =>
                {
                    db.UserVersion = dbVersion;
                    Logger.LogInformation($"Migrations done. Database version: '{db.UserVersion}'");
                });
                return Result.Success();
            }

            // Returns the transaction's own failed Result to the caller.
            Logger.LogInformation($"Migrations failed. Error: '{transResult.Error}'");
            return transResult;
        }
    }
}
