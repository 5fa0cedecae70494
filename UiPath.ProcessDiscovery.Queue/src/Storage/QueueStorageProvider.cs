/*
 * Keeps a screenshot-processing queue in a LiteDB file and mirrors its contents in in-memory
 * counters. Start opens the database in the configured working directory, rebuilds and migrates
 * it, adds a record for each configured stage that is missing, and loads the counters from the
 * stored rows. Every data method then goes through the context that Start stored, so Start must
 * succeed first, and Stop disposes it. Adding a screenshot creates a main record and a pending
 * record that collects finished stages. Marking it processed or skipped moves it to the processed
 * collection, and successfully processed screenshots are offered for transport until a transport
 * record exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using LiteDB;
using LiteDB.Engine;
using Microsoft.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Models;

namespace UiPath.ProcessDiscovery.Queue.Storage
{
    /// <summary>
    /// Serves as both the storage provider and the queue service, so one instance owns the database
    /// context and the metrics. The counters change only after the matching database write reports
    /// success.
    /// </summary>
    public class QueueStorageProvider : IQueueStorageProvider, IQueueService
    {
        private readonly MigrationRunner _migrationRunner;
        private readonly IQueueSettings _settings;
        private readonly ILogger<QueueStorageProvider> _logger;

        // Queue metrics
        private uint _numberOfScreenshots;
        /// <summary>
        /// The counters are set in Start from the stored rows and are then kept current by the Set*
        /// and TryAdd methods, so CollectMetrics never has to query the database.
        /// </summary>
        private uint _numberOfProcessedScreenshots;
        private uint _numberOfUploadedScreenshots;
        private uint _numberOfSkippedProcessingScreenshots;
        private uint _numberOfSkippedUploadScreenshots;
        /// <summary>
        /// Running sum of archived sizes from successful processing; skipped screenshots are stored
        /// with size 0 and add nothing.
        /// </summary>
        private ulong _processedDataSize;

        /// <summary>
        /// Null until Start reaches its assignment; GetContext hands it out without any check.
        /// </summary>
        private DatabaseContext _ctx;

        public QueueStorageProvider(
            MigrationRunner migrationRunner,
            IQueueSettings settings,
            ILogger<QueueStorageProvider> logger)
        {
            _migrationRunner = migrationRunner;
            _settings = settings;
            _logger = logger;
        }

        /// <summary>
        /// Only checks that the working directory exists and creates nothing; a missing directory
        /// produces a failure whose message ends with the directory value.
        /// </summary>
        public Result Initialize()
        {
            var workingDirectory = _settings.GetWorkingDirectory();

            if (workingDirectory == null || !workingDirectory.Exists)
            {
                var error = $"Couldn't get DBContext. Metadata Folder does not exist. {workingDirectory}";
                return Result.Failure(error);
            }

            return Result.Success();
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task; any exception thrown while
        /// opening, rebuilding, migrating or counting becomes a failed Result carrying that
        /// exception.
        /// </summary>
        public Task<Result> Start()
        {
            _logger.LogInformation("Loading data from data storage...");
            DatabaseContext ctx = null;
            try
            {
                var workingDirectory = _settings.GetWorkingDirectory();

                // If the legacy SQLite file is present, Start stops with a failure before a
                // context is opened, and the stored data is left untouched.
                var oldDbFile = workingDirectory.GetFile("DataToRestoreQueue.sqlite");
                if (oldDbFile.Exists)
                {
                    _logger.LogInformation("Detected legacy database...Started data migration into new storage...");
                    var error =
                        "This Queue version is not supporting data storage migration due it's legacy feature";
                    return Task.FromResult(Result.Failure(error));
                }

                var dbFile = workingDirectory.GetFile("DataToRestoreQueue.db");
                if (!dbFile.Exists)
                    _logger.LogInformation("DataToRestoreQueue.db file doesn't exist at start of the Queue");

                var dbFileInfo = workingDirectory.GetFile("DataToRestoreQueue.db");
                // The log file is removed only when the main database file is absent, so a new
                // database is not opened next to a leftover log file.
                var logFileInfo = workingDirectory.GetFile("DataToRestoreQueue-log.db");

                //Force remove the log files in case if db file doesn't exist
                if (!dbFileInfo.Exists && logFileInfo.Exists) logFileInfo.Delete();

                var connectionString = new ConnectionString {Filename = dbFileInfo.FullName};
                // The context is kept in a local variable until rebuild and migrations have
                // finished, so the catch block can dispose the context opened in this call.
                ctx = new DatabaseContext(connectionString);

                _logger.LogInformation("Storage shrinking...");
                // Rebuild throws under Mono and leaves the engine disposed
                if (Type.GetType("Mono.Runtime") == null)
                    ctx.Execute(database => { database.Rebuild(); });
                _logger.LogInformation("Storage shrinking done");

                // Migrations run before any stage or screenshot is read, so the queries below see
                // collections in their migrated shape.
                _migrationRunner.ExecuteMigrations(ctx);

                // This must come before GetStages, AddStage, CountScreenshots and
                // MeasureProcessedDataSize, because they all read the context through _ctx.
                _ctx = ctx;

                // The stored stages are read once, and each configured name is compared after
                // lowercasing. A configured "Upload" matches a stored "upload"; a configured name
                // with no stored match is inserted through AddStage, which lowercases it as well.
                var stageCollection = GetStages();
                foreach (var queueStage in _settings.Stages)
                {
                    var stageKey = queueStage.Name;
                    NormalizeStageKey(ref stageKey);
                    var stage = stageCollection
                        .FirstOrDefault(x => x.Key == stageKey);

                    if (stage == null)
                        AddStage(queueStage.Name);
                }

                // The tuple order is total, skipped processing, skipped upload, processed,
                // uploaded, matching the order CountScreenshots returns rather than the order of
                // the fields.
                var (numberOfScreenshots, numberOfSkippedProcessingScreenshots,
                        numberOfSkippedUploadScreenshots, numberOfProcessedScreenshots,
                        numberOfUploadedScreenshots) =
                    CountScreenshots();

                var processedDataSize = MeasureProcessedDataSize();

                _numberOfScreenshots = numberOfScreenshots;
                _numberOfSkippedProcessingScreenshots = numberOfSkippedProcessingScreenshots;
                _numberOfSkippedUploadScreenshots = numberOfSkippedUploadScreenshots;
                _numberOfProcessedScreenshots = numberOfProcessedScreenshots;
                _numberOfUploadedScreenshots = numberOfUploadedScreenshots;
                _processedDataSize = processedDataSize;

                _logger.LogInformation("Done loading data from data storage.");
                return Task.FromResult(Result.Success());
            }
            catch (Exception ex)
            {
                // Disposes only the context created in this call (null if the failure came before
                // it was created) and reports the original exception.
                ctx?.Dispose();
                var error = "Failed to load data from data storage.";
                return Task.FromResult(Result.Failure(error, ex));
            }
        }

        /// <summary>
        /// Lowercases the name and inserts a new stage row in a transaction without checking for an
        /// existing row of that name, so callers that need uniqueness must check first, as Start
        /// does. The ObjectId that LiteDB generates on insert becomes the stage's entity reference.
        /// </summary>
        public Result<Stage> AddStage(string stageKey)
        {
            NormalizeStageKey(ref stageKey);
            return GetContext()
                .ExecuteInTransaction(db =>
                {
                    var stageCollection = DbStage.GetCollection(db);

                    var stage = new DbStage {Name = stageKey};
                    // ReSharper disable once PossibleInvalidOperationException
                    return new Stage(
                        new LiteDbQueueStorageEntityRef<Stage>((ObjectId) stageCollection.Insert(stage)),
                        stageKey);
                });
        }

        /// <summary>
        /// Idempotent on the lowercased id: "IMG1" and "img1" refer to the same screenshot. A null
        /// or empty id fails before any database access. For an existing screenshot, the returned
        /// Screenshot carries the stored capture time, not capturedAt, and IsAdded is false.
        /// </summary>
        public Result<AddScreenshotResult> TryAddScreenshot(string screenshotId, DateTime capturedAt)
        {
            // Check id string
            if (string.IsNullOrEmpty(screenshotId))
            {
                var error = "Empty screenshot";
                var exception = new Exception("Try to add empty screenshot");
                return Result.Failure<AddScreenshotResult>(error, exception);
            }

            NormalizeScreenshotId(ref screenshotId);
            var result = new AddScreenshotResult();
            // Assigned inside the transaction delegate so the caller gets the entity whether it
            // was found or inserted.
            Screenshot screenshot = null;
            var executeResult = GetContext()
                .ExecuteInTransaction(db =>
                {
                    var screenshotCollection = DbScreenshot.GetCollection(db);
                    var dbNonProcessedScreenshotCollection = DbNonProcessedScreenshot.GetCollection(db);

                    var dbScreenshot = screenshotCollection
                        .FindOne(x => x.ScreenshotId == screenshotId);

                    var exist = dbScreenshot != null;

                    if (dbScreenshot == null)
                    {
                        dbScreenshot = new DbScreenshot {ScreenshotId = screenshotId, Captured = capturedAt};
                        // ReSharper disable once PossibleInvalidOperationException
                        screenshotCollection.Insert(dbScreenshot);

                        // The pending record starts with an empty stage list; its presence is what
                        // makes the screenshot appear in GetScreenshotsToProcess.
                        var dbNonProcessedScreenshot = new DbNonProcessedScreenshot
                        {
                            Screenshot = dbScreenshot, StagesDone = new List<DbStage>()
                        };

                        dbNonProcessedScreenshotCollection.Insert(dbNonProcessedScreenshot);
                    }

                    screenshot = new Screenshot(
                        new LiteDbQueueStorageEntityRef<Screenshot>(dbScreenshot.Id),
                        dbScreenshot.ScreenshotId,
                        dbScreenshot.Captured);

                    // The delegate's value is true only when a new row was inserted, which drives
                    // both IsAdded and the counter below.
                    return !exist;
                });

            if (executeResult.IsFailure)
                return Result.Failure<AddScreenshotResult>(executeResult.Error, executeResult.Exception);

            // The total counter rises only for new screenshots, so adding an existing id a second
            // time leaves the metrics unchanged.
            if (executeResult.IsSuccess && executeResult.Value) _numberOfScreenshots++;

            result.Screenshot = screenshot;
            result.IsAdded = executeResult.Value;

            return Result.Success(result);
        }

        /// <summary>
        /// Appends the named stage to the screenshot's pending record inside a transaction. An
        /// unknown stage name throws ArgumentException inside the delegate, so nothing is written.
        /// The name is lowercased first to match AddStage.
        /// </summary>
        public Result SetStageToDone(Screenshot screenshot, string stageKey)
        {
            NormalizeStageKey(ref stageKey);
            return GetContext()
                .ExecuteInTransaction(db =>
                {
                    var stageCollection = DbStage.GetCollection(db);
                    var dbNonProcessedScreenshotCollection = DbNonProcessedScreenshot.GetCollection(db);

                    var doneStage = stageCollection
                        .FindOne(x => x.Name == stageKey);

                    if (doneStage == null)
                        throw new ArgumentException($"No stage with name '{stageKey}' found in db",
                            nameof(stageKey));

                    // The entity reference is cast to this provider's own reference type, so the
                    // Screenshot must come from this provider.
                    var dbNonProcessedScreenshot = dbNonProcessedScreenshotCollection
                        .FindOne(x => x.Screenshot.Id ==
                                      ((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef)
                                      .Id);

                    // Records stored without a stage list get an empty one before the append.
                    if (dbNonProcessedScreenshot.StagesDone == null)
                        dbNonProcessedScreenshot.StagesDone = new List<DbStage>();

                    dbNonProcessedScreenshot.StagesDone.Add(doneStage);
                    dbNonProcessedScreenshotCollection.Update(dbNonProcessedScreenshot);
                });
        }

        /// <summary>
        /// Inside one transaction, removes the pending record and, unless a processed record
        /// already exists for the screenshot, inserts a successful processed record with the
        /// archived size. With an archivedSize of 2048, a success raises the processed count by one
        /// and _processedDataSize by 2048. If a processed record already exists, the result is a
        /// failure naming the screenshot and whether the earlier record was a skip.
        /// </summary>
        public Result SetScreenshotProcessed(Screenshot screenshot, ulong archivedSize)
        {
            var executeResult = GetContext()
                .ExecuteInTransaction(db =>
                {
                    var nonProcessedCollection = DbNonProcessedScreenshot.GetCollection(db);
                    var processedCollection = DbProcessedScreenshot.GetCollection(db);

                    var dbNonProcessedScreenshot = nonProcessedCollection
                        .FindOne(x => x.Screenshot.Id ==
                                      ((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef)
                                      .Id);

                    // ReSharper disable once PossibleInvalidOperationException
                    nonProcessedCollection.Delete(dbNonProcessedScreenshot.Id);

                    // A screenshot may have only one processed record, whether successful or
                    // skipped; an existing record of either kind yields a failure here.
                    var dbProcessedScreenshot = processedCollection
                        .FindOne(x => x.Screenshot.Id == dbNonProcessedScreenshot.Screenshot.Id);

                    if (dbProcessedScreenshot != null)
                    {
                        var error =
                            $"Screenshot '{dbNonProcessedScreenshot.Screenshot.ScreenshotId}' already processed (Skipped = {!dbProcessedScreenshot.IsSuccess})";
                        return Result.Failure(error);
                    }

                    dbProcessedScreenshot = new DbProcessedScreenshot
                    {
                        Screenshot = dbNonProcessedScreenshot.Screenshot,
                        ProcessedSize = (long) archivedSize,
                        IsSuccess = true
                    };

                    processedCollection.Insert(dbProcessedScreenshot);
                    return Result.Success();
                });

            // The metrics change only after the transaction reports success, so a rejected
            // duplicate leaves them unchanged.
            if (executeResult.IsSuccess)
            {
                _numberOfProcessedScreenshots++;
                _processedDataSize += archivedSize;
            }

            return executeResult;
        }

        /// <summary>
        /// Loads the main screenshot record by its ObjectId and inserts a successful transport
        /// record unless one already exists. An earlier transport record, successful or skipped,
        /// blocks a second one and produces a failure message that says which kind it was.
        /// </summary>
        public Result SetScreenshotTransported(Screenshot screenshot)
        {
            var executeResult = GetContext()
                .ExecuteInTransaction(db =>
                {
                    var transportedCollection = DbTransportedScreenshot.GetCollection(db);
                    var screenshotsCollection = DbScreenshot.GetCollection(db);

                    var dbScreenshot = screenshotsCollection
                        .FindById(((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef).Id);

                    var transportedScreenshot = transportedCollection
                        .FindOne(x => x.Screenshot.Id == dbScreenshot.Id);

                    if (transportedScreenshot != null)
                    {
                        var error =
                            $"Screenshot '{dbScreenshot.ScreenshotId}' already transported (Skipped = {!transportedScreenshot.IsSuccess})";
                        return Result.Failure(error);
                    }


                    transportedScreenshot = new DbTransportedScreenshot {Screenshot = dbScreenshot, IsSuccess = true};
                    transportedCollection.Insert(transportedScreenshot);

                    return Result.Success();
                });

            // Only successful transports raise the uploaded counter; the rejected case returns the
            // failure unchanged.
            if (executeResult.IsSuccess) _numberOfUploadedScreenshots++;

            return executeResult;
        }

        /// <summary>
        /// Mirrors SetScreenshotProcessed but stores IsSuccess false and size 0. The screenshot
        /// therefore leaves the processing queue, is never offered by GetScreenshotsToTransport,
        /// and adds nothing to the data size.
        /// </summary>
        public Result SetScreenshotSkippedProcessing(Screenshot screenshot)
        {
            var executeResult = GetContext()
                .ExecuteInTransaction(db =>
                {
                    var nonProcessedCollection = DbNonProcessedScreenshot.GetCollection(db);
                    var processedCollection = DbProcessedScreenshot.GetCollection(db);

                    // The Include loads the referenced screenshot document, so its ScreenshotId is
                    // available for the duplicate message below.
                    var nonProcessedDbScreenshot = nonProcessedCollection
                        .Include(x => x.Screenshot)
                        .FindOne(x => x.Screenshot.Id ==
                                      ((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef)
                                      .Id);

                    // ReSharper disable once PossibleInvalidOperationException
                    nonProcessedCollection.Delete(nonProcessedDbScreenshot.Id);

                    var dbProcessedScreenshot = processedCollection
                        .FindOne(x => x.Screenshot.Id == nonProcessedDbScreenshot.Screenshot.Id);

                    if (dbProcessedScreenshot != null)
                    {
                        var error =
                            $"Screenshot '{nonProcessedDbScreenshot.Screenshot.ScreenshotId}' already processed (Skipped = {!dbProcessedScreenshot.IsSuccess})";
                        return Result.Failure(error);
                    }

                    dbProcessedScreenshot = new DbProcessedScreenshot
                    {
                        IsSuccess = false, ProcessedSize = 0, Screenshot = nonProcessedDbScreenshot.Screenshot
                    };

                    processedCollection.Insert(dbProcessedScreenshot);

                    return Result.Success();
                });

            if (executeResult.IsSuccess)
                _numberOfSkippedProcessingScreenshots++;

            return executeResult;
        }

        /// <summary>
        /// Writes a transport record with IsSuccess false. Because GetScreenshotsToTransport
        /// excludes any screenshot that has a transport record, a skipped screenshot is not offered
        /// again, and only the skipped-upload counter rises.
        /// </summary>
        public Result SetScreenshotSkippedTransport(Screenshot screenshot)
        {
            var executeResult = GetContext()
                .ExecuteInTransaction(db =>
                {
                    var transportedCollection = DbTransportedScreenshot.GetCollection(db);
                    var screenshotsCollection = DbScreenshot.GetCollection(db);

                    var dbScreenshot = screenshotsCollection
                        .FindById(((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef).Id);

                    var transportedScreenshot = transportedCollection
                        .FindOne(x => x.Screenshot.Id == dbScreenshot.Id);

                    if (transportedScreenshot != null)
                    {
                        var error =
                            $"Screenshot '{dbScreenshot.ScreenshotId}' already transported (Skipped = {!transportedScreenshot.IsSuccess})";
                        return Result.Failure(error);
                    }

                    transportedScreenshot = new DbTransportedScreenshot {Screenshot = dbScreenshot, IsSuccess = false};
                    transportedCollection.Insert(transportedScreenshot);

                    return Result.Success();
                });

            if (executeResult.IsSuccess) _numberOfSkippedUploadScreenshots++;

            return executeResult;
        }

        /// <summary>
        /// Lists every stored stage with its ObjectId reference. Unlike the Result-returning
        /// methods, a failed read is logged and rethrown, or replaced by a generic exception when
        /// none is attached.
        /// </summary>
        public IReadOnlyCollection<Stage> GetStages()
        {
            var result =
                GetContext().Fetch(
                    db => { return DbStage.GetCollection(db).FindAll().Select(x => new Stage(new LiteDbQueueStorageEntityRef<Stage>(x.Id), x.Name)).ToList(); });

            if (result.IsSuccess)
                return result.Value;

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Returns the names of the stages recorded on the screenshot's pending record, using
        /// Include so the referenced stage documents supply their names. A record without a stage
        /// list gives an empty list.
        /// </summary>
        public IReadOnlyCollection<string> GetDoneStages(Screenshot screenshot)
        {
            var result = GetContext()
                .Fetch(db =>
                {
                    var screenshotId = ((LiteDbQueueStorageEntityRef<Screenshot>) screenshot.EntityRef).Id;
                    return DbNonProcessedScreenshot.GetCollection(db)
                        .Include(x => x.StagesDone)
                        .FindOne(x => x.Screenshot.Id == screenshotId)
                        .StagesDone
                        ?.Select(x => x.Name)
                        .ToList() ?? new List<string>();
                });

            if (result.IsSuccess)
                return result.Value;

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Lists every pending screenshot with the names of its finished stages, with stage and
        /// screenshot references loaded through Include, sorted by the lowercased screenshot id. A
        /// screenshot leaves this list once it is marked processed or skipped.
        /// </summary>
        public IReadOnlyCollection<(Screenshot Screenshot, IReadOnlyCollection<string> DoneStageKeys)>
            GetScreenshotsToProcess()
        {
            var result = GetContext()
                .Fetch(db =>
                    DbNonProcessedScreenshot.GetCollection(db)
                        .Include(x => x.StagesDone)
                        .Include(x => x.Screenshot)
                        .FindAll()
                        .Select(x =>
                            (Screenshot: new Screenshot(new LiteDbQueueStorageEntityRef<Screenshot>(x.Screenshot.Id), x.Screenshot.ScreenshotId, x.Screenshot.Captured), DoneStageKeys: (IReadOnlyCollection<string>) x.StagesDone.Select(y => y.Name).ToArray()))
                        .OrderBy(x => x.Screenshot.ScreenshotId)
                        .ToArray());

            if (result.IsSuccess)
                return result.Value;

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Returns the successfully processed screenshots that have no transport record yet. If A
        /// and C were processed, B was skipped, and C already has a transport record, only A is
        /// returned. The transported ids are gathered into a set first, so each processed row is
        /// checked in constant time.
        /// </summary>
        public IReadOnlyCollection<Screenshot> GetScreenshotsToTransport()
        {
            var result = GetContext()
                .Fetch(db =>
                {
                    var transportedScreenshots =
                        new HashSet<ObjectId>(DbTransportedScreenshot.GetCollection(db).FindAll().Select(x => x.Screenshot.Id));

                    var screenshots = DbProcessedScreenshot.GetCollection(db)
                        .Include(x => x.Screenshot)
                        .FindAll()
                        .Where(x => x.IsSuccess)
                        .Where(x => !transportedScreenshots.Contains(x.Screenshot.Id))
                        .Select(x => x.Screenshot)
                        .Select(x => new Screenshot(new LiteDbQueueStorageEntityRef<Screenshot>(x.Id), x.ScreenshotId, x.Captured))
                        .ToArray();

                    return screenshots;
                });

            if (result.IsSuccess)
                return result.Value;

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Builds a snapshot from the in-memory counters only; it reads no database rows and
        /// reflects what Start loaded plus the changes made since.
        /// </summary>
        public Metrics CollectMetrics()
        {
            return new Metrics
            {
                NumberOfScreenshots = _numberOfScreenshots,
                NumberOfProcessedScreenshots = _numberOfProcessedScreenshots,
                NumberOfUploadedScreenshots = _numberOfUploadedScreenshots,
                NumberOfSkippedProcessingScreenshots = _numberOfSkippedProcessingScreenshots,
                NumberOfSkippedUploadScreenshots = _numberOfSkippedUploadScreenshots,
                ProcessedDataSize = _processedDataSize
            };
        }

        /// <summary>
        /// Reads the stored totals that Start uses to seed the metrics. Each processed or
        /// transported count filters on IsSuccess, groups by the referenced screenshot id, and
        /// reads the count from the single result document, falling back to 0 when there is no row.
        /// The total is the plain size of the main collection.
        /// </summary>
        private (uint, uint, uint, uint, uint) CountScreenshots()
        {
            var result = GetContext()
                .Fetch(db =>
                {
                    var screenshotCollection = DbScreenshot.GetCollection(db);
                    var processedCollection = DbProcessedScreenshot.GetCollection(db);
                    var transportedCollection = DbTransportedScreenshot.GetCollection(db);

                    var numberOfScreenshots = (uint) screenshotCollection.Count();
                    var numberOfProcessedScreenshots = (uint) (processedCollection.Query()
                        .Where(screenshot => screenshot.IsSuccess)
                        .GroupBy(BsonExpression.Create("$.Screenshot.Id"))
                        .Select("{ count: COUNT(*) }")
                        .SingleOrDefault()?["count"].AsInt32 ?? 0);

                    var numberOfUploadedScreenshots = (uint) (transportedCollection.Query()
                        .Where(screenshot => screenshot.IsSuccess)
                        .GroupBy(BsonExpression.Create("$.Screenshot.Id"))
                        .Select("{ count: COUNT(*) }")
                        .SingleOrDefault()?["count"].AsInt32 ?? 0);

                    var numberOfSkippedProcessingScreenshots = (uint) (processedCollection.Query()
                        .Where(screenshot => !screenshot.IsSuccess)
                        .GroupBy(BsonExpression.Create("$.Screenshot.Id"))
                        .Select("{ count: COUNT(*) }")
                        .SingleOrDefault()?["count"].AsInt32 ?? 0);

                    var numberOfSkippedUploadScreenshots = (uint) (transportedCollection.Query()
                        .Where(screenshot => !screenshot.IsSuccess)
                        .GroupBy(BsonExpression.Create("$.Screenshot.Id"))
                        .Select("{ count: COUNT(*) }")
                        .SingleOrDefault()?["count"].AsInt32 ?? 0);

                    return ValueTuple.Create(
                        numberOfScreenshots,
                        numberOfSkippedProcessingScreenshots,
                        numberOfSkippedUploadScreenshots,
                        numberOfProcessedScreenshots,
                        numberOfUploadedScreenshots);
                });

            if (result.IsSuccess)
                return result.Value;

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Returns _ctx as it is, so any data call made before a successful Start works on a null
        /// context.
        /// </summary>
        private DatabaseContext GetContext()
        {
            return _ctx;
        }

        /// <summary>
        /// Sums ProcessedSize over all processed records; skipped rows contribute 0. An empty
        /// collection returns 0 without running the aggregate, and so does a result document that
        /// lacks the ProcessedSize key.
        /// </summary>
        private ulong MeasureProcessedDataSize()
        {
            var result = _ctx.Fetch(db =>
            {
                var col = DbProcessedScreenshot.GetCollection(db);

                if (col.Count() > 0)
                {
                    var query = BsonExpression.Create("SUM(*.ProcessedSize)");
                    var document = col.Query()?.Select(query)?.SingleOrDefault();
                    if (document != null && document.ContainsKey("ProcessedSize"))
                        return (ulong) document["ProcessedSize"].AsInt64;
                }

                return 0ul;
            });

            if (result.IsSuccess)
            {
                return result.Value;
            }

            _logger.LogError(result.Error);
            throw result.Exception ?? new Exception("Unknown error occurred");
        }

        /// <summary>
        /// Deletes every transport record and, only if the delete reports success, resets both
        /// upload counters. Afterwards every successfully processed screenshot again qualifies for
        /// GetScreenshotsToTransport. Returns the number of deleted rows, or -1 when an exception
        /// is thrown.
        /// </summary>
        public int ClearTransportedScreenshots()
        {
            try
            {
                var deletedScreenshots = 0;
                _ctx.Execute(
                    (db) =>
                    {
                        var transportedCollection = DbTransportedScreenshot.GetCollection(db);
                        deletedScreenshots = transportedCollection.DeleteAll();

                        return;
                    })
                    .IfSuccess(
                        () =>
                        {
                            _numberOfUploadedScreenshots = 0;
                            _numberOfSkippedUploadScreenshots = 0;

                            return;
                        });

                return deletedScreenshots;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear Processed Screenshots collection");

                return -1;
            }
        }

        /// <summary>
        /// Ids are compared in lowercase everywhere they are stored or searched; a null id would
        /// throw here, which TryAddScreenshot prevents with its empty check.
        /// </summary>
        private static void NormalizeScreenshotId(ref string screenshotId)
        {
            screenshotId = screenshotId.ToLowerInvariant();
        }

        /// <summary>
        /// Stage names are stored and searched in lowercase; a null key throws
        /// NullReferenceException on this call.
        /// </summary>
        private static void NormalizeStageKey(ref string stageKey)
        {
            stageKey = stageKey.ToLowerInvariant();
        }

        /// <summary>
        /// Can be called before Start, because the null-conditional operator skips a context that
        /// was never created.
        /// </summary>
        public Result Stop()
        {
            _ctx?.Dispose();
            return Result.Success();
        }

        /// <summary>
        /// Wraps the LiteDB ObjectId behind the general entity reference type; every method that
        /// accepts a Screenshot casts its EntityRef back to this type to get the id, so references
        /// from any other source fail that cast.
        /// </summary>
        [SuppressMessage("ReSharper", "ClassNeverInstantiated.Local")]
        private class LiteDbQueueStorageEntityRef<TModel> : QueueStorageEntityRef<TModel>
        {
            public readonly ObjectId Id;

            public LiteDbQueueStorageEntityRef(ObjectId id)
            {
                Id = id;
            }
        }
    }
}
