/*
 * Hosts the queue as a Windows Forms tray application. The constructor installs a UI
 * synchronization context and posts startup to it. Startup builds a DryIoc container step by step,
 * initializes storage, processing, transport, messaging, status reporting and usage monitoring,
 * and then starts those services in a fixed order. The Init methods fill private properties that
 * later steps read, so their order matters. The class also listens to the managers' events: it
 * turns errors, alerts and progress into reports sent through a file-system reporter and a pipe
 * reporter, and it updates the tray icon and menu on the UI thread. Tray menu actions, pipe
 * messages, the parent process exiting and stopped states can each lead to stopping the queue and
 * exiting the process.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DryIoc;
using Container = DryIoc.Container;
using NLog.Extensions.Logging;
using TaskMining.Common;
using TaskMining.Common.Extensions;
using TaskMining.Common.Helpers;
using TaskMining.Queue.Core;
using TaskMining.Queue.App.ResourcesManagement;
using TaskMining.Queue.App.Properties;
using UiPath.ProcessDiscovery.Queue;
using UiPath.ProcessDiscovery.Queue.Communication;
using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor;
using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers;
using UiPath.ProcessDiscovery.Queue.Communication.MessageProcessor.Handlers.Provider;
using UiPath.ProcessDiscovery.Queue.Communication.Status;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.DataProcessing;
using UiPath.ProcessDiscovery.Queue.Exceptions;
using UiPath.ProcessDiscovery.Queue.Helpers;
using UiPath.ProcessDiscovery.Queue.Processors;
using UiPath.ProcessDiscovery.Queue.ResourcesManagement;
using UiPath.ProcessDiscovery.Queue.Settings;
using UiPath.ProcessDiscovery.Queue.Storage;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB;
using UiPath.ProcessDiscovery.Queue.Storage.LiteDB.Migrations;

namespace TaskMining.Queue.App
{
    internal partial class QueueApplicationContext
        : ApplicationContext, ProcessingManager.IEventsListener, TransportingManager.IEventsListener,
            ResetQueueManager.IEventsListener, QueueItemProvider.IEventsListener
    {
        /// <summary>
        /// Path of the running executable, resolved once in the static constructor and logged in
        /// place of the first command-line argument.
        /// </summary>
        private static readonly string ExeLocation;
        /// <summary>
        /// File version read from ExeLocation, logged at startup and sent in the settings status
        /// report.
        /// </summary>
        private static readonly string QueueVersion;
        /// <summary>
        /// Maps the processing states that have their own tray tooltip text; any other state falls
        /// back to the default tooltip in OnQueueStatusChanged.
        /// </summary>
        private static readonly Dictionary<ProcessingState, string> QueueStatusMap;

        /// <summary>
        /// Runs once per process, before any instance exists, so every instance shares the same
        /// executable path, version and tooltip map.
        /// </summary>
        static QueueApplicationContext()
        {
            QueueStatusMap = new Dictionary<ProcessingState, string>
            {
                [ProcessingState.AwaitingData] = Resources.TooltipStatusAwaitingData,
                [ProcessingState.ProcessingData] = Resources.TooltipStatusProcessingData
            };

            // The Process object is disposed once the path and version have been read.
            using (var currentProcess = Process.GetCurrentProcess())
            {
                var mainModule = currentProcess.MainModule;
                // The presence of the Mono.Runtime type tells the runtimes apart. Outside Mono,
                // the main module's file is the executable itself. Under Mono the main module is
                // the runtime host, so the entry assembly's location is used instead.
                ExeLocation = Type.GetType("Mono.Runtime") == null ? mainModule.FileName : System.Reflection.Assembly.GetEntryAssembly().Location;
                QueueVersion = FileVersionInfo.GetVersionInfo(ExeLocation).FileVersion;
            }
        }

        /// <summary>
        /// Only wires up settings, logging and the UI dispatcher here; all real initialization is
        /// posted to the message loop and runs later in OnApplicationContextStarted.
        /// </summary>
        public QueueApplicationContext(IQueueSettings settings, ILoggerFactory loggerFactory)
        {
            // A WindowsFormsSynchronizationContext is installed on the constructing thread so that
            // posted work runs on that thread's message loop, which owns the tray icon and menu.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Captured in a local so the InvokeOnUiThread lambda keeps posting to this context
            // even when it is called from worker threads.
            var syncContext = SynchronizationContext.Current;

            Settings = settings;
            LoggerFactory = loggerFactory;
            Logger = loggerFactory.CreateLogger("Queue");
            // Runs before InvokeOnUiThread is assigned, so it must not rely on posting to the UI
            // thread.
            EnsureSingleInstance();
            // Post is asynchronous, so callers never wait for the action to run, and any exception
            // it throws surfaces on the UI thread rather than at the caller.
            InvokeOnUiThread = action => syncContext.Post(_ => action(), null);

            // Posted rather than called directly, so startup begins only once the application's
            // message loop is pumping.
            InvokeOnUiThread(OnApplicationContextStarted);
        }

        #region Utilities

        /// <summary>
        /// Handles any failure in the startup chain: it logs the error and cause, then ends the
        /// process with exit code -1 without any further cleanup.
        /// </summary>
        private void LogAndShutdownApplication(string error, Exception e)
        {
            Logger.LogResultError("Failed to start application", error, e);
            Logger.LogInformation("Application Exit");
            Environment.Exit(-1);
        }

        /// <summary>
        /// Declared async void because it is posted as a plain Action, so the whole chain is
        /// wrapped in Result.Try and its failure is routed to LogAndShutdownApplication instead of
        /// escaping.
        /// </summary>
        private async void OnApplicationContextStarted()
        {
            var args = Environment.GetCommandLineArgs();
            // The first argument is replaced so the log shows the resolved executable path, which
            // differs from what the runtime reports under Mono.
            args[0] = ExeLocation;

            // Each argument is wrapped in double quotes so spaces stay visible. For example,
            // arguments [app, --x, a b] are logged as "path" "--x" "a b".
            Logger.LogInformation(string.Join(" ", args.Select(arg => $"\"{arg}\"")));
            Logger.LogInformation($"Version: '{QueueVersion}'");
            Logger.LogInformation("-----");

            // The chain runs in order: initialize, report the launch outcome to both reporters,
            // start the services, then start the parent watcher. A failure or exception anywhere
            // ends in LogAndShutdownApplication.
            await Result.Try(async () => await Result.Success()
                .Then(InitializeQueue)
                .IfSuccess(ReportQueueLaunchedSuccessfully)
                .IfFailure(ReportQueueFailedToLaunch)
                .Then(StartQueueAsync)
                .Then(StartParentWatcher), "Failed to start.")
                .IfFailure(LogAndShutdownApplication);
        }

        /// <summary>
        /// The steps depend on order. The container must exist first. InitializeUI reads
        /// AppSettings, the status reporters need PipesMessageProcessor, the parent watcher may
        /// raise alerts through the reporters, and InitUsageMonitor pushes a CPU rate through
        /// ProcessingManager.
        /// </summary>
        private Task<Result> InitializeQueue()
        {
            return Result.Try(async () => await Result.Success()
                .IfSuccess(() => Logger.LogInformation("Initializing..."))
                .Then(InitServiceContainer)
                .Then(InitAppSettingsService)
                .Then(InitializeUI)
                .Then(InitQueueStorage)
                .Then(InitQueueServices)
                .Then(InitProcessingManager)
                .Then(InitTransportingManager)
                .Then(InitMessageCommunication)
                .Then(InitStatusReporters)
                .Then(InitParentProcessWatcher)
                .Then(InitUsageMonitor)
                .IfSuccess(() => Logger.LogInformation("Initialized.")), "Failed to initialize.");
        }

        /// <summary>
        /// Only creates the watcher thread; StartParentWatcher starts it after the queue is
        /// running. _watcherThread stays null when no parent is found.
        /// </summary>
        private Result InitParentProcessWatcher()
        {
            Logger.LogInformation("Initializing parent process watcher");

            return Result.Try(() =>
            {
                var currentProcess = Process.GetCurrentProcess();
                var parentProcessResult = currentProcess.GetParentProcess();

                // With no parent process, the queue keeps running on its own. An alert is raised
                // so the missing watcher is visible through the status reporters.
                if (parentProcessResult.IsNothing)
                {
                    ReportAlert(QueueAlert.FromMessage(QueueAlertCode.WatchingParentRegistration,
                        "Failed to assign parent process watcher"));
                    Logger.LogInformation("No parent process found, headless mode...");

                    return;
                }

                var parentProcess = parentProcessResult.Value;

                Logger.LogInformation(
                    $"Parent process found: {parentProcess.ProcessName}({parentProcess.Id})");

                // A thread is created only when the reported parent is a different process, so the
                // queue never waits on its own exit.
                if (parentProcess.Id != currentProcess.Id)
                {
                    _watcherThread = new Thread(() => { WatchForParentExit(parentProcess); });
                }
            }, "Failed to initialize parent process watcher");
        }

        /// <summary>
        /// Only registers the storage migrations and their runner in the container; the migrations
        /// themselves run wherever MigrationRunner is used.
        /// </summary>
        private Result InitQueueStorage()
        {
            Logger.LogInformation("Initializing queue storage...");

            return Result.Try(() =>
            {
                // Each migration is registered under the same IMigration service type, so they can
                // be resolved together as a collection.
                Container.Register<IMigration, InitialMigration>();
                Container.Register<IMigration, Migration1>();
                Container.Register<IMigration, Migration2>();
                Container.Register<IMigration, Migration3>();
                // A singleton, so every consumer gets the same runner instance.
                Container.Register<MigrationRunner>(Reuse.Singleton);

                Logger.LogInformation("Initialized queue storage.");
            }, "Failed to initialize queue storage.");
        }

        /// <summary>
        /// Runs each initializer from GetQueueServiceInitializers in order and merges their
        /// results. Failures are logged here and also returned, so InitializeQueue fails.
        /// </summary>
        private Result InitQueueServices()
        {
            Logger.LogInformation("Queue initializing services...");

            return Result.Combine(GetQueueServiceInitializers())
                .IfSuccess(() => Logger.LogInformation("Queue services initialization finished..."))
                .IfFailure((error, exception) =>
                    Logger.LogResultError("Error occurred when initializing queue services", error, exception));
        }

        /// <summary>
        /// A monitor that fails to initialize does not fail startup. Throttling is forced to
        /// Disabled instead, SystemUsageMonitor stays null, the throttling menu stays disabled, and
        /// the starter list skips the monitor.
        /// </summary>
        private Result InitUsageMonitor()
        {
            Logger.LogInformation("Initializing system usage monitor...");

            return Result.Try(() =>
                {
                    // Registered as a tracked disposable transient, so the container keeps a
                    // reference and disposes it along with itself.
                    Container.Register<SystemUsageMonitor>(Reuse.Transient,
                        setup: Setup.With(trackDisposableTransient: true));

                    var systemUsageMonitor = Container.Resolve<SystemUsageMonitor>();
                    systemUsageMonitor.Initialize()
                        .IfSuccess(() =>
                        {
                            // Assigned before the event subscription and UpdateThrottling because
                            // the throttling modes other than Disabled read
                            // SystemUsageMonitor.CurrentState.
                            SystemUsageMonitor = systemUsageMonitor;
                            SystemUsageMonitor.UserInteractionChanged += OnSystemUsageUpdate;
                            UpdateThrottling(AppSettings.ThrottlingControlMode);
                        })
                        .IfFailure((error, exception) =>
                        {
                            Logger.LogResultError("Failed to initialize system usage monitor. Throttling disabled.",
                                error, exception);
                            ReportAlert(QueueAlert.FromMessage(QueueAlertCode.ThrottlingDisabled,
                                "Throttling disabled. Failed to initialize resources monitoring service."));
                            // Disabled maps to a fixed CPU rate that never touches
                            // SystemUsageMonitor, which is still null on this path.
                            UpdateThrottling(ThrottlingControlMode.Disabled);
                        });

                    return Result.Success();
                }, "Failed to initialize system usage monitor.")
                .IfSuccess(() => Logger.LogInformation("Initialized system usage monitor."));
        }

        /// <summary>
        /// SettingsService and AppSettings are set only when the service initializes. InitializeUI,
        /// throttling and mode persistence all read AppSettings afterwards.
        /// </summary>
        private Result InitAppSettingsService()
        {
            Logger.LogInformation("Initializing app settings service...");

            return Result.Try(() =>
                {
                    Container.Register<IAppSettingsService, AppSettingsService>(Reuse.Singleton);

                    var appSettingsService = Container.Resolve<IAppSettingsService>();
                    return appSettingsService.Initialize()
                        .IfSuccess(() => SettingsService = appSettingsService)
                        .IfSuccess(() => AppSettings = appSettingsService.GetSection<IAppSettings>());
                }, "Failed to initialize app settings service.")
                .IfSuccess(() => Logger.LogInformation("Initialized app settings service."));
        }

        /// <summary>
        /// Registers three processor plug-in assemblies by relative path with Windows separators,
        /// then passes the resolver through as a successful result so it fits the Then chain.
        /// </summary>
        private Result<ProcessorResolver> RegisterKnownProcessorsAssemblies(ProcessorResolver resolver)
        {
            resolver.RegisterProcessorAssembly(
                ".\\Processors\\Ocr\\TaskMining.Queue.Ocr.dll");
            resolver.RegisterProcessorAssembly(
                ".\\Processors\\Pii\\TaskMining.Queue.CyvoNix.dll");
            resolver.RegisterProcessorAssembly(
                ".\\Processors\\Hashing\\TaskMining.Queue.Hashing.dll");

            return Result.Success(resolver);
        }

        /// <summary>
        /// Runs every starter from GetQueueServiceStarters in order. After success it refreshes the
        /// retry menu item to match the transport manager's current state, because no state-change
        /// event may have arrived yet.
        /// </summary>
        private Task<Result> StartQueueAsync()
        {
            Logger.LogInformation("Queue starting...");

            return Result.Combine(GetQueueServiceStarters())
                .IfSuccess(() =>
                {
                    Logger.LogInformation("Queue started.");
                    RefreshUploadingTrayIcon(TransportingManager.CurrentState);
                })
                .IfFailure((error, exception) =>
                    Logger.LogResultError("Error occurred when starting queue", error, exception));
        }

        /// <summary>
        /// The throttling menu is created disabled in InitializeUI. It is enabled only when usage
        /// monitoring is available; otherwise it stays disabled and its tooltip explains why.
        /// </summary>
        private void EnableThrottlingControls()
        {
            if (SystemUsageMonitor == null)
            {
                _throttlingControlMenuItem.ToolTipText =
                    "Failed to initialize system resources usage monitoring service";
            }
            else
            {
                _throttlingControlMenuItem.Enabled = true;
            }
        }

        /// <summary>
        /// The null-conditional skips headless runs where InitParentProcessWatcher created no
        /// thread. This always returns success, so the startup chain continues.
        /// </summary>
        private Result StartParentWatcher()
        {
            _watcherThread?.Start();
            return Result.Success();
        }

        /// <summary>
        /// Builds a fresh container and publishes it through the Container property only after
        /// every registration succeeded, so a failed attempt leaves the property unset.
        /// </summary>
        private Result InitServiceContainer()
        {
            Logger.LogInformation("Initializing service container...");
            return Result.Try(() =>
            {
                var container = new Container();
                
                container.RegisterInstance(Settings);
                container.RegisterInstance<ILoggerFactory>(LoggerFactory);
                // Any ILogger<T> is created by the static Create method on QueueLoggerFactory, so
                // typed loggers come from the same setup as the injected factory.
                container.Register(typeof(ILogger<>),
                    made: Made.Of(typeof(QueueLoggerFactory).GetSingleMethodOrNull("Create")));

                // This instance is registered as all four event listener interfaces, so managers
                // and providers resolved later deliver their events to the handlers below.
                container.RegisterInstance<ProcessingManager.IEventsListener>(this);
                container.RegisterInstance<TransportingManager.IEventsListener>(this);
                container.RegisterInstance<QueueItemProvider.IEventsListener>(this);
                container.RegisterInstance<ResetQueueManager.IEventsListener>(this);

                Container = container;
                Logger.LogInformation("Initialized service container.");
            }, "Failed to initialize service container.");
        }

        /// <summary>
        /// Registers the message handler pipeline and keeps the resolved processor, which
        /// InitStatusReporters needs for the pipe reporter.
        /// </summary>
        private Result InitMessageCommunication()
        {
            return Result.Try(() =>
            {
                Container.Register<IQueueMessageHandler, ResetUploadHandler>();
                Container.Register<IQueueMessageHandlersProvider, QueueMessageHandlersProvider>();
                Container.Register<IPipesMessageProcessor, PipesMessageProcessor>();

                PipesMessageProcessor = Container.Resolve<IPipesMessageProcessor>();
            });
        }

        /// <summary>
        /// Called only after initialization succeeded, when both reporters have been set, so they
        /// are used without null checks.
        /// </summary>
        private void ReportQueueLaunchedSuccessfully()
        {
            var initStatus = QueueInitStatus.Success();
            StatusReporter.ReportInitialization(initStatus);
            PipeStatus.ReportInitialization(initStatus);
        }

        /// <summary>
        /// Failures without an exception are not reported. The reporters are null-checked because
        /// initialization may have failed before InitStatusReporters assigned them.
        /// </summary>
        private void ReportQueueFailedToLaunch(string error, Exception e)
        {
            if (e == null)
            {
                return;
            }

            var initStatus = QueueInitStatus.Exception(e);
            StatusReporter?.ReportInitialization(initStatus);
            PipeStatus?.ReportInitialization(initStatus);
        }

        /// <summary>
        /// Called as a starter rather than during initialization, so pipe commands such as reset or
        /// stop are handled only once the services have been started.
        /// </summary>
        private Result SubscribeOnRecorderMessages()
        {
            PipeStatus.DataReceived += DoOnMessageReceived;

            return Result.Success();
        }

        /// <summary>
        /// Creates both reporters and stores each one only after its own Initialize succeeds. The
        /// pipe reporter sends through PipesMessageProcessor, and the file reporter is given
        /// Settings.WorkingDirectory.
        /// </summary>
        private Result InitStatusReporters()
        {
            return Result.Try(() => Result.Combine(new Func<Result>(() =>
                    {
                        var pipeStatus =
                            new PipesQueueStatusReporter(PipesMessageProcessor, LoggerFactory.CreateLogger<PipesQueueStatusReporter>());
                        return pipeStatus.Initialize().IfSuccess(() => PipeStatus = pipeStatus);
                    }),
                    () =>
                    {
                        var fileStatus = new FileSystemQueueStatusReporter(Settings.WorkingDirectory,
                            LoggerFactory.CreateLogger<FileSystemQueueStatusReporter>());
                        return fileStatus.Initialize().IfSuccess(() => StatusReporter = fileStatus);
                    }),
                "Failed to initialize status reporters");
        }

        /// <summary>
        /// ProcessingService is transient while ProcessingManager is a singleton. After
        /// initialization the manager is also registered as IProcessingController, so services
        /// resolved afterwards can depend on it.
        /// </summary>
        private Result InitProcessingManager()
        {
            return Result.Try(() =>
                {
                    Container.Register<IProcessingService, ProcessingService>(Reuse.Transient);
                    Container.Register<ProcessingManager>(Reuse.Singleton);

                    return Result.Success()
                        .Then(() =>
                        {
                            var processingManager = Container.Resolve<ProcessingManager>();
                            return processingManager.Initialize()
                                .IfSuccess(() => ProcessingManager = processingManager)
                                .IfSuccess(() =>
                                    Container.RegisterInstance<IProcessingController>(ProcessingManager));
                        });
                }, "Failed to initialize processing queue.")
                .IfSuccess(() => Logger.LogInformation("Done initializing processing queue."));
        }

        /// <summary>
        /// Same pattern as InitProcessingManager: a singleton manager that is stored and registered
        /// as ITransportingController only after its Initialize succeeds.
        /// </summary>
        private Task<Result> InitTransportingManager()
        {
            return Result.Try(() =>
                {
                    Container.Register<TransportingManager>(Reuse.Singleton);

                    var transportingManager = Container.Resolve<TransportingManager>();
                    return transportingManager.Initialize()
                        .IfSuccess(() => TransportingManager = transportingManager)
                        .IfSuccess(() =>
                            Container.RegisterInstance<ITransportingController>(TransportingManager));
                }, "Failed to initialize transporting queue.")
                .IfSuccess(() => Logger.LogInformation("Done initializing transporting queue."));
        }

        #endregion

        #region UiPath.App.Queue

        public ILogger Logger { get; }
        public ILoggerFactory LoggerFactory { get; }

        /// <summary>
        /// Set by InitServiceContainer; every later Init and Start step resolves through it.
        /// </summary>
        private Container Container { get; set; }
        public IQueueSettings Settings { get; }
        /// <summary>
        /// Status reporter writing to the working directory; every report goes to it and to
        /// PipeStatus.
        /// </summary>
        private FileSystemQueueStatusReporter StatusReporter { get; set; }
        private PipesQueueStatusReporter PipeStatus { get; set; }
        private IPipesMessageProcessor PipesMessageProcessor { get; set; }
        private ProcessingManager ProcessingManager { get; set; }
        private TransportingManager TransportingManager { get; set; }
        private SystemUsageMonitor SystemUsageMonitor { get; set; }
        private IAppSettingsService SettingsService { get; set; }
        private IQueueItemProvider ItemProvider { get; set; }
        /// <summary>
        /// Set in InitQueueStorageProvider; ReportMetrics and ReportQueueSettingsStatus read
        /// metrics from it.
        /// </summary>
        private IQueueStorageProvider DataStorageProvider { get; set; }
        private IAppSettings AppSettings { get; set; }

        #region Message processor

        /// <summary>
        /// Handles commands arriving through the pipe reporter. Reset, stop and retry-transport are
        /// forwarded to the matching request handler, and any other event name is logged and
        /// ignored.
        /// </summary>
        private void DoOnMessageReceived(object sender, QueueStatusMessage m)
        {
            Logger.LogInformation($"Received {m.EventName} message from Queue");

            switch (m.EventName)
            {
                case QueueStatusCode.ResetQueue:
                    OnQueueResetRequested();
                    break;
                case QueueStatusCode.StopQueue:
                    OnQueueExitRequested();
                    break;
                case QueueStatusCode.RetryTransport:
                    OnTransportingRequested();
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Reporting backend

        /// <summary>
        /// Reports on a thread-pool task, so the caller is never blocked. Errors with an Unknown
        /// code are rejected by Ensure. Any failure, including an exception from a reporter, is
        /// only logged.
        /// </summary>
        private void ReportError(QueueError queueError)
        {
            Task.Run(() => Result.Try(() => Result.Success()
                    .Ensure(() => queueError.CodeDescription != QueueErrorCode.Unknown,
                        "Unknown error code, not possible to report it.")
                    .IfSuccess(() =>
                    {
                        var message = QueueErrorStatus.FromQueueError(queueError);

                        // The same message goes to the file reporter and then to the pipe
                        // reporter. If the first call throws, the second does not run.
                        StatusReporter.ReportError(message);
                        PipeStatus.ReportError(message);
                    }))
                .IfFailure((error, exception) => Logger.LogResultError("Failed to report error", error, exception)));
        }

        /// <summary>
        /// Works like ReportError for alerts: fire-and-forget, Unknown codes rejected, failures
        /// logged.
        /// </summary>
        private void ReportAlert(QueueAlert queueAlert)
        {
            Task.Run(() => Result.Try(() => Result.Success()
                    .Ensure(() => queueAlert.CodeDescription != QueueAlertCode.Unknown,
                        "Unknown alert code, not possible to report it.")
                    .IfSuccess(() =>
                    {
                        var message = QueueAlertStatus.FromQueueAlert(queueAlert);

                        StatusReporter.ReportAlert(message);
                        PipeStatus.ReportAlert(message);
                    }))
                .IfFailure((error, exception) => Logger.LogResultError("Failed to report alert", error, exception)));
        }

        /// <summary>
        /// Tells both reporters that an alert is no longer active, using the same fire-and-forget
        /// pattern and Unknown-code check.
        /// </summary>
        private void ReportAlertDismiss(QueueAlertCode queueAlertCode)
        {
            Task.Run(() => Result.Try(() => Result.Success()
                    .Ensure(() => queueAlertCode != QueueAlertCode.Unknown,
                        "Unknown alert code, not possible to report it.")
                    .IfSuccess(() =>
                    {
                        var message = QueueAlertDismissStatus.FromQueueAlertCode(queueAlertCode);

                        StatusReporter.ReportAlertDismiss(message);
                        PipeStatus.ReportAlertDismiss(message);
                    }))
                .IfFailure((error, exception) =>
                    Logger.LogResultError("Failed to report alert dismiss", error, exception)));
        }

        /// <summary>
        /// Gathers storage metrics and the current manager states into one progress snapshot and
        /// sends it to both reporters on a thread-pool task. The optional error is attached to the
        /// snapshot so consumers see the error together with the counts.
        /// </summary>
        private void ReportMetrics(QueueError error = null)
        {
            Task.Run(() => Result.Try(() =>
                    {
                        var metrics = DataStorageProvider.CollectMetrics();
                        // The nested initializers without new set properties on the
                        // ProcessingProgress, UploadingProgress and Progress objects that
                        // QueueProgressStatus already holds, rather than creating new ones.
                        var status = new QueueProgressStatus
                        {
                            CapturedScreenshotsCount = (int) metrics.NumberOfScreenshots,
                            ProcessingProgress =
                            {
                                CurrentState = ProcessingManager.CurrentState,
                                Progress =
                                {
                                    ProcessedScreenshotsCount = (int) metrics.NumberOfProcessedScreenshots,
                                    SkippedScreenshotsCount =
                                        (int) metrics.NumberOfSkippedProcessingScreenshots,
                                    ProcessedItemsSize = (long) metrics.ProcessedDataSize
                                }
                            },
                            UploadingProgress =
                            {
                                CurrentState = TransportingManager.CurrentState,
                                Progress =
                                {
                                    UploadedScreenshotsCount = (int) metrics.NumberOfUploadedScreenshots,
                                    SkippedScreenshotsCount =
                                        (int) metrics.NumberOfSkippedUploadScreenshots
                                }
                            },
                            QueueError = error,

                            NumberOfProcessedScreenshots = (int) metrics.NumberOfProcessedScreenshots,
                            NumberOfSkippedScreenshots =
                                (int) metrics.NumberOfSkippedProcessingScreenshots,
                            ProcessedItemsSize = (long) metrics.ProcessedDataSize
                        };

                        StatusReporter.ReportProgress(status);
                        PipeStatus.ReportProgress(status);

                        return status;
                    })
                    .IfSuccess(status => Logger.LogInformation(
                        $"Reported processing metrics. Total captured:{status.CapturedScreenshotsCount}. Processed:{status.ProcessingProgress.Progress.ProcessedScreenshotsCount}. Uploaded:{status.UploadingProgress.Progress.UploadedScreenshotsCount}. Skipped:{status.ProcessingProgress.Progress.SkippedScreenshotsCount}"))
                    .IfFailure((s, exception) =>
                        Logger.LogResultError("Failed to report processing metrics", s, exception)));
        }

        /// <summary>
        /// Sends the version, the settings object and the current screenshot count (as
        /// ScreenshotIndex) to both reporters once, during startup.
        /// </summary>
        private void ReportQueueSettingsStatus()
        {
            Task.Run(() => Result.Try(() =>
                {
                    var message = new QueueSettingsStatus
                    {
                        QueueVersion = QueueVersion,
                        Settings = Settings,
                        ScreenshotIndex = (int) DataStorageProvider.CollectMetrics().NumberOfScreenshots
                    };

                    StatusReporter.ReportQueueSettingsStatus(message);
                    PipeStatus.ReportQueueSettingsStatus(message);

                    Logger.LogInformation($"Added a new QueueSettingsStatus log.");
                })
                .IfFailure((s, exception) =>
                    Logger.LogResultError("Failed to report settings status", s, exception)));
        }

        #endregion

        #region Various tools

        /// <summary>
        /// Must run on the UI thread. The icon is hidden before disposal so it leaves the tray, and
        /// then the process ends with exit code 0.
        /// </summary>
        private void DoApplicationExit()
        {
            _processingTrayIcon.Visible = false;
            _processingTrayIcon.Dispose();
            Logger.LogInformation("Application Exit");
            Environment.Exit(0);
        }

        /// <summary>
        /// Blocks the watcher thread until the parent ends, then requests a normal queue stop from
        /// that thread.
        /// </summary>
        private void WatchForParentExit(Process parentProcess)
        {
            // Refreshes the cached process information before waiting on it.
            parentProcess.Refresh();
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono's WaitForExit returns at once for a process that is not our child: wait until we are re-parented
                while (ProcessHelper.GetUnixParentProcessId(Process.GetCurrentProcess().Id) == parentProcess.Id)
                    Thread.Sleep(1000);
            }
            else
                parentProcess.WaitForExit();
            // Reached on both platforms once the wait or the polling loop has finished.
            Logger.LogInformation("Parent process stop detected, queue is stopping...");
            OnQueueExitRequested();
        }

        #endregion

        #region Queue UI

        /// <summary>
        /// Builds the tray icon and its menu: a retry item, a throttling submenu, a separator and a
        /// close item. The retry item and the throttling submenu start disabled, and later calls to
        /// RefreshUploadingTrayIcon and EnableThrottlingControls enable them.
        /// </summary>
        private Result InitializeUI()
        {
            return Result.Try(() =>
            {
                _processingTrayIcon = new NotifyIcon
                {
                    Text = Resources.TooltipProcessingDefaultStatus,
                    Icon = Resources.QueueIcon
                };

                var contextMenu = new ContextMenuStrip();
                try
                {
                    // Layout is suspended while the items are added and resumed in finally, so the
                    // menu is left consistent even if building it throws.
                    contextMenu.SuspendLayout();

                    _retryTransportingMenuItem =
                        new ToolStripMenuItem(Resources.TooltipTransportDefaultStatus, null,
                            OnRetryTransportItemClicked) {Enabled = false};
                    contextMenu.Items.Add(_retryTransportingMenuItem);

                    var throttlingControlDefaultMenuItem =
                        new ToolStripMenuItem(Resources.TooltipThrottlingModeDefault, null,
                            OnThrottleControlItemClicked)
                        {
                            Tag = ThrottlingControlItemTag.Default,
                            ToolTipText = Resources.TooltipThrottlingModeDefaultHelp
                        };

                    var throttlingControlAuto1MenuItem =
                        new ToolStripMenuItem(Resources.TooltipThrottlingModeAuto1, null,
                            OnThrottleControlItemClicked)
                        {
                            Tag = ThrottlingControlItemTag.Auto1,
                            ToolTipText = Resources.TooltipThrottlingModeAuto1Help
                        };

                    var throttlingControlAuto2MenuItem =
                        new ToolStripMenuItem(Resources.TooltipThrottlingModeAuto2, null,
                            OnThrottleControlItemClicked)
                        {
                            Tag = ThrottlingControlItemTag.Auto2,
                            ToolTipText = Resources.TooltipThrottlingModeAuto2Help
                        };

                    var throttlingControlDisabledMenuItem =
                        new ToolStripMenuItem(Resources.TooltipThrottlingModeDisabled, null,
                            OnThrottleControlItemClicked)
                        {
                            Tag = ThrottlingControlItemTag.Disabled,
                            ToolTipText = Resources.TooltipThrottlingModeDisabledHelp
                        };


                    // This list, in a different order from the submenu, is what the click handler
                    // walks to update check marks.
                    _throttlingControlMenuItems.Add(throttlingControlDisabledMenuItem);
                    _throttlingControlMenuItems.Add(throttlingControlDefaultMenuItem);
                    _throttlingControlMenuItems.Add(throttlingControlAuto1MenuItem);
                    _throttlingControlMenuItems.Add(throttlingControlAuto2MenuItem);


                    var currentThrottlingMode = AppSettings.ThrottlingControlMode;
                    // Picks the tag whose Mode equals the stored setting. First throws when no tag
                    // matches, and Result.Try then turns that into an initialization failure.
                    _currentThrottlingModeTag = _throttlingControlMenuItems.Select(x => x.Tag)
                        .OfType<ThrottlingControlItemTag>().First(x => x.Mode == currentThrottlingMode);

                    _throttlingControlMenuItems.First(x => x.Tag == _currentThrottlingModeTag).Checked = true;
                    ToolStripItem[] throttlingControlSubitems =
                    {
                        throttlingControlDefaultMenuItem,
                        throttlingControlAuto1MenuItem,
                        throttlingControlAuto2MenuItem,
                        new ToolStripSeparator(),
                        throttlingControlDisabledMenuItem
                    };
                    // Built disabled; EnableThrottlingControls enables it after startup only when
                    // a usage monitor exists.
                    _throttlingControlMenuItem =
                        new ToolStripMenuItem(Resources.TooltipThrottlingLabel, null, throttlingControlSubitems)
                        {
                            Enabled = false
                        };

                    contextMenu.Items.Add(_throttlingControlMenuItem);
                    contextMenu.Items.Add(new ToolStripSeparator());

                    var closeItem = new ToolStripMenuItem(Resources.CloseQueueLabel, null, OnCloseItemClicked);
                    contextMenu.Items.Add(closeItem);
                }
                finally
                {
                    contextMenu.ResumeLayout(false);
                }

                _processingTrayIcon.ContextMenuStrip = contextMenu;
                _processingTrayIcon.Visible = true;
            }, "Failed to initialize Queue UI");
        }

        /// <summary>
        /// Whenever the monitor reports a change in user interaction, the CPU rate is recomputed
        /// for the mode currently selected in the menu.
        /// </summary>
        private void OnSystemUsageUpdate(object sender, UserInteractionEventArgs e)
        {
            UpdateThrottling(_currentThrottlingModeTag.Mode);
        }

        /// <summary>
        /// Keeps the retry menu item in step with the transport manager. A Stopped state also
        /// requests a queue exit.
        /// </summary>
        public void OnTransportStateChanged(TransportingState newState)
        {
            RefreshUploadingTrayIcon(newState);

            if (newState == TransportingState.Stopped)
            {
                OnQueueExitRequested();
            }
        }

        public void OnQueueStatusChanged(ProcessingState newStatus)
        {
            // Looks up the tooltip for the state. For example, AwaitingData gets its own text,
            // while a state missing from the map shows the default processing text.
            var trayStatusMessage = QueueStatusMap.ContainsKey(newStatus)
                ? QueueStatusMap[newStatus]
                : Resources.TooltipProcessingDefaultStatus;

            InvokeOnUiThread(() => { _processingTrayIcon.Text = trayStatusMessage; });

            // A stopped processing manager requests a queue exit, just like a stopped transport.
            if (newStatus == ProcessingState.Stopped)
            {
                OnQueueExitRequested();
            }
        }

        /// <summary>
        /// Posted to the UI thread because the menu item belongs to it. An unlisted state throws
        /// inside the posted delegate, not in the caller.
        /// </summary>
        private void RefreshUploadingTrayIcon(TransportingState newState)
        {
            InvokeOnUiThread(() =>
            {
                _retryTransportingMenuItem.Text = newState switch
                {
                    TransportingState.Default => Resources.TooltipTransportDefaultStatus,
                    TransportingState.Initializing => Resources.TooltipTransportInitializingStatus,
                    TransportingState.Uploading => Resources.TooltipTransportDefaultStatus,
                    TransportingState.ManualRetry => Resources.RetryTransportQueueLabel,
                    TransportingState.Reconnecting => Resources.TooltipTransportReconnectingStatus,
                    TransportingState.Stopped => Resources.TooltipTransportStoppedStatus,
                    TransportingState.Disabled => Resources.TooltipTransportDisabledStatus,
                    _ => throw new ArgumentOutOfRangeException(nameof(newState), newState, null)
                };

                // The item is clickable only in ManualRetry. For example, Uploading shows the
                // default text with the item disabled.
                _retryTransportingMenuItem.Enabled = newState == TransportingState.ManualRetry;
            });
        }

        private void OnCloseItemClicked(object sender, EventArgs e)
        {
            // Asks for confirmation with No as the default button, so an accidental Enter does not
            // close the queue.
            if (MessageBox.Show(
                Resources.CloseQueueConfirmationMessage, Resources.CloseQueueConfirmationTitle,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                Logger.LogInformation("Application exit request from user received, stopping...");
                OnQueueExitRequested();
            }
        }

        /// <summary>
        /// Handles the four throttling items. The sender must be a ToolStripItem whose Tag is a
        /// ThrottlingControlItemTag; anything else throws.
        /// </summary>
        private void OnThrottleControlItemClicked(object sender, EventArgs e)
        {
            if (sender is not ToolStripItem clickedMenuItem)
                throw new ArgumentException("ToolStripItem should be invoker of this handler");

            if (clickedMenuItem.Tag is not ThrottlingControlItemTag newTag)
                throw new ArgumentException("ThrottlingControlItemTag should be assigned to invoker 'Tag' property");

            Logger.LogInformation(
                $"Throttling mode changed: {_currentThrottlingModeTag.Mode} -> {newTag.Mode}");

            // The tag is updated before UpdateThrottling, so later monitor updates use the new
            // mode. The mode is then applied, persisted, and the check marks are redrawn.
            _currentThrottlingModeTag = newTag;
            UpdateThrottling(newTag.Mode);
            UpdateThrottlingModeSetting(newTag.Mode);

            foreach (var throttlingControlMenuItem in _throttlingControlMenuItems)
            {
                // Tags are compared with Equals, so exactly the item whose tag equals the new one
                // ends up checked.
                throttlingControlMenuItem.Checked = _currentThrottlingModeTag.Equals(throttlingControlMenuItem.Tag);
            }
        }

        /// <summary>
        /// Writes the setting and stores it only when the mode actually changed, which avoids a
        /// store on every click of the already selected item.
        /// </summary>
        private void UpdateThrottlingModeSetting(ThrottlingControlMode mode)
        {
            if (AppSettings.ThrottlingControlMode != mode)
            {
                AppSettings.ThrottlingControlMode = mode;
                AppSettings.Store();
            }
        }

        /// <summary>
        /// Maps the throttling mode and the monitor's user-interaction state to a CPU rate.
        /// Disabled is always 0.5, and any mode at Idle is also 0.5. Under load, Default is 0.25
        /// for every level, while Auto1 and Auto2 drop with each level. For example, Auto1 at
        /// UserLoadLevel3 gives 0.15 and Auto2 at UserLoadLevel3 gives 0.1. Unknown modes or states
        /// throw.
        /// </summary>
        private void UpdateThrottling(ThrottlingControlMode mode)
        {
            double cpuRate;
            switch (mode)
            {
                case ThrottlingControlMode.Disabled:
                    cpuRate = 0.5;
                    break;
                case ThrottlingControlMode.Default:
                    switch (SystemUsageMonitor.CurrentState)
                    {
                        case UserInteractionState.Idle:
                            cpuRate = 0.5;
                            break;
                        case UserInteractionState.UserLoadLevel1:
                        case UserInteractionState.UserLoadLevel2:
                        case UserInteractionState.UserLoadLevel3:
                        case UserInteractionState.UserLoadLevel4:
                        case UserInteractionState.UserLoadLevel5:
                            cpuRate = 0.25;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                case ThrottlingControlMode.Auto1:
                    switch (SystemUsageMonitor.CurrentState)
                    {
                        case UserInteractionState.Idle:
                            cpuRate = 0.5;
                            break;
                        case UserInteractionState.UserLoadLevel1:
                            cpuRate = 0.35;
                            break;
                        case UserInteractionState.UserLoadLevel2:
                            cpuRate = 0.25;
                            break;
                        case UserInteractionState.UserLoadLevel3:
                            cpuRate = 0.15;
                            break;
                        case UserInteractionState.UserLoadLevel4:
                            cpuRate = 0.1;
                            break;
                        case UserInteractionState.UserLoadLevel5:
                            cpuRate = 0.05;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                case ThrottlingControlMode.Auto2:
                    switch (SystemUsageMonitor.CurrentState)
                    {
                        case UserInteractionState.Idle:
                            cpuRate = 0.5;
                            break;
                        case UserInteractionState.UserLoadLevel1:
                            cpuRate = 0.25;
                            break;
                        case UserInteractionState.UserLoadLevel2:
                            cpuRate = 0.15;
                            break;
                        case UserInteractionState.UserLoadLevel3:
                            cpuRate = 0.1;
                            break;
                        case UserInteractionState.UserLoadLevel4:
                            cpuRate = 0.05;
                            break;
                        case UserInteractionState.UserLoadLevel5:
                            cpuRate = 0.03;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            CpuRate = cpuRate;
        }

        /// <summary>
        /// The setter ignores changes smaller than 0.01. Otherwise it stores the new rate and
        /// pushes it to the processors through ProcessingManager.ProcessingService. For example,
        /// going from 0.25 to 0.25 does nothing, while going from 0.5 to 0.35 updates the
        /// processors.
        /// </summary>
        private double CpuRate
        {
            get => _cpuRate;
            set
            {
                if (Math.Abs(_cpuRate - value) < 0.01)
                {
                    return;
                }

                _cpuRate = value;
                // The field is passed by ref, so whatever value the callee leaves in it becomes
                // the stored rate.
                ProcessingManager.ProcessingService.SetProcessorsCpuRate(ref _cpuRate);
            }
        }

        /// <summary>
        /// Available only while transport is in ManualRetry, because RefreshUploadingTrayIcon
        /// enables the item only in that state.
        /// </summary>
        private void OnRetryTransportItemClicked(object sender, EventArgs e)
        {
            TransportingManager.ResumeUploading();
        }

        private NotifyIcon _processingTrayIcon;
        private ToolStripItem _retryTransportingMenuItem;
        private ToolStripItem _throttlingControlMenuItem;
        /// <summary>
        /// Holds the four selectable throttling items so their check marks can be updated together.
        /// </summary>
        private readonly List<ToolStripMenuItem> _throttlingControlMenuItems = new();

        /// <summary>
        /// Mode currently selected in the menu; set in InitializeUI from the stored setting and
        /// changed on each menu click.
        /// </summary>
        private ThrottlingControlItemTag _currentThrottlingModeTag;
        /// <summary>
        /// Stays null in headless mode, where no parent process was found.
        /// </summary>
        private Thread _watcherThread;
        /// <summary>
        /// Queues an action on the UI thread's message loop without waiting for it to run.
        /// </summary>
        public readonly Action<Action> InvokeOnUiThread;

        /// <summary>
        /// Starts at 0, so the first computed rate always differs by at least 0.01 and is pushed to
        /// the processors.
        /// </summary>
        private double _cpuRate;

        #endregion

        #region ProcessingManager IEventsListener

        /// <summary>
        /// Logs the error code padded to four digits, for example code 12 as QS0012. The error is
        /// reported, and a metrics snapshot carrying the same error is sent.
        /// </summary>
        public void OnQueueError(QueueError queueError)
        {
            Logger.LogError(
                $"Queue error QS{(int) queueError.Code:0000}({queueError.CodeDescription}):{queueError.ErrorMessage}");
            ReportError(queueError);
            ReportMetrics(queueError);
        }

        /// <summary>
        /// Alerts use the same four-digit padding with the AQU prefix, followed by a plain metrics
        /// report.
        /// </summary>
        public void OnQueueAlert(QueueAlert queueAlert)
        {
            Logger.LogInformation(
                $"Queue alert AQU{(int) queueAlert.Code:0000}({queueAlert.CodeDescription}):{queueAlert.AlertMessage}");
            ReportAlert(queueAlert);
            ReportMetrics();
        }

        public void OnQueueAlertDismiss(QueueAlertCode queueAlertCode)
        {
            Logger.LogInformation($"Queue alert AQU{(int) queueAlertCode:0000} dismissed");
            ReportAlertDismiss(queueAlertCode);
            ReportMetrics();
        }

        /// <summary>
        /// Delays each new screenshot until it is at least TimeBeforeStartProcessing old before
        /// handing it to ProcessingManager. This runs on a thread-pool task so the provider is not
        /// blocked, and failures are only logged.
        /// </summary>
        public void OnQueueItemReceived(string screenshotId, DateTime captured)
        {
            Task.Run(() => Result.Try(async () =>
            {
                // Compared against DateTime.UtcNow, so captured is treated as a UTC time. A
                // capture time in the future gives a negative age and therefore a wait longer than
                // the setting.
                var age = DateTime.UtcNow - captured;
                if (age <= Settings.TimeBeforeStartProcessing)
                {
                    // Waits only for the remaining time. For example, with a 10 s setting and a
                    // screenshot captured 3 s ago, this waits 7 s.
                    await Task.Delay(Settings.TimeBeforeStartProcessing - age);
                }

                await ProcessingManager.AddNewItem(screenshotId, captured);
            })
                .IfFailure((error, exception) =>
                    Logger.LogResultError("Failed to add new item", error, exception)));
        }

        /// <summary>
        /// Called after StopQueue succeeds and ends the process with exit code 0.
        /// </summary>
        public void OnQueueStopped()
        {
            InvokeOnUiThread(DoApplicationExit); // the tray icon is the UI thread's: hiding it elsewhere hangs Mono's X11 layer
        }

        /// <summary>
        /// Called after ResetQueue succeeds; like a stop, it ends the process.
        /// </summary>
        public void OnQueueResetted()
        {
            InvokeOnUiThread(DoApplicationExit); // the tray icon is the UI thread's: hiding it elsewhere hangs Mono's X11 layer
        }

        /// <summary>
        /// Every processed, skipped or transported item triggers a full metrics collection and
        /// report.
        /// </summary>
        public void OnQueueProcessedScreenshot(QueueItem queueItem)
        {
            ReportMetrics();
        }

        public void OnQueueSkippedScreenshotProcessing(QueueItem queueItem)
        {
            ReportMetrics();
        }

        #endregion

        #region TransportingManager IEventsListener

        public void OnQueueTransportedScreenshot(QueueItem queueItem)
        {
            ReportMetrics();
        }

        public void OnQueueSkippedScreenshotTransport(QueueItem queueItem)
        {
            ReportMetrics();
        }

        #endregion

        /// <summary>
        /// Declared async void because it is used as an event-style handler. The process exits only
        /// if ResetQueue succeeds.
        /// </summary>
        public async void OnQueueResetRequested()
        {
            await Result.Try(ResetQueue).IfSuccess(OnQueueResetted);
        }

        /// <summary>
        /// Shared exit path for the close menu, a StopQueue pipe message, parent exit and the
        /// managers' Stopped states. The process exits only if StopQueue succeeds.
        /// </summary>
        public async void OnQueueExitRequested()
        {
            await Result.Try(StopQueue).IfSuccess(OnQueueStopped);
        }

        /// <summary>
        /// Triggered by the RetryTransport pipe message; does the same as the retry menu item.
        /// </summary>
        public void OnTransportingRequested()
        {
            TransportingManager.ResumeUploading();
        }

        /// <summary>
        /// After initializing the resolver, the known processor assemblies are registered on the
        /// same instance.
        /// </summary>
        private Result InitProcessorResolver() => InitQueueService<IProcessorResolver, ProcessorResolver>()
            .Then(RegisterKnownProcessorsAssemblies);

        private Result InitProcessorsProvider() => InitQueueService<IProcessorsProvider, ProcessorsProvider>();

        /// <summary>
        /// Stores the initialized provider so metrics can be read from it.
        /// </summary>
        private Result InitQueueStorageProvider() =>
            InitQueueService<IQueueStorageProvider, QueueStorageProvider>().IfSuccess(SetDataStorageProvider);

        private void SetDataStorageProvider(QueueStorageProvider service) => DataStorageProvider = service;

        private Result InitQueueItemsProvider() => InitQueueService<IQueueItemsProvider, QueueItemsProvider>();

        private Result InitDataStorageProvider() => InitQueueService<IDataStorageProvider, DataStorageProvider>();

        /// <summary>
        /// Stores the initialized provider in ItemProvider.
        /// </summary>
        private Result InitQueueItemProvider() =>
            InitQueueService<IQueueItemProvider, QueueItemProvider>().IfSuccess(SetItemProvider);

        private void SetItemProvider(QueueItemProvider service) => ItemProvider = service;

        private Result InitApiTokenProvider() => InitQueueService<IApiTokenProvider, FileWatcherApiTokenProvider>();

        private Result InitResetQueueManager() => InitQueueService<ResetQueueManager, ResetQueueManager>();

        /// <summary>
        /// Lazy sequence of initializers, run in the listed order by InitQueueServices. Each entry
        /// registers one service as a singleton and initializes it.
        /// </summary>
        private IEnumerable<Func<Result>> GetQueueServiceInitializers()
        {
            yield return () => InitProcessorResolver();
            yield return () => InitProcessorsProvider();
            yield return () => InitQueueStorageProvider();
            yield return () => InitQueueItemsProvider();
            yield return () => InitDataStorageProvider();
            yield return () => InitQueueItemProvider();
            yield return () => InitApiTokenProvider();
            yield return () => InitResetQueueManager();
        }

        /// <summary>
        /// Registers TImplementation as a singleton for TAbstraction, resolves it through the
        /// abstraction, and initializes it. The instance is returned so callers can keep it. The
        /// service name used in logs is the abstraction's name, for example IQueueStorageProvider.
        /// </summary>
        private Result<TImplementation> InitQueueService<TAbstraction, TImplementation>()
            where TImplementation : TAbstraction, IQueueService
        {
            var serviceName = typeof(TAbstraction).Name;
            Logger.LogInformation($"Initializing {serviceName}...");

            return Result.Try(() =>
            {
                Container.Register<TAbstraction, TImplementation>(Reuse.Singleton);

                var resolved = Container.Resolve<TAbstraction>();

                // The type check guards against the container returning some other registration
                // for the abstraction. In that case the failure names both the resolved and the
                // required types.
                if (resolved is TImplementation value)
                {
                    return value.Initialize()
                        .IfSuccess(() => Logger.LogInformation($"Initialized {serviceName}."))
                        .Return(value);
                }

                return Result.Failure<TImplementation>(
                    $"Failed to resolve queue service '{serviceName}', resolved '{resolved.GetType().FullName}', required '{typeof(TImplementation).FullName}'");
            }, $"Failed to initialize {serviceName}.");
        }

        /// <summary>
        /// Lazy sequence of startup steps, run in order by StartQueueAsync. The core services start
        /// first, then the UI and messaging hooks and the settings report, then both managers and
        /// an initial metrics report. The item provider and reset manager start after the managers,
        /// and the usage monitor comes last.
        /// </summary>
        private IEnumerable<Func<Task<Result>>> GetQueueServiceStarters()
        {
            yield return () => StartService<IProcessorResolver>();
            yield return () => StartService<IProcessorsProvider>();
            yield return () => StartService<IQueueStorageProvider>();
            yield return () => StartService<IQueueItemsProvider>();
            yield return () => StartService<IDataStorageProvider>();
            yield return () => StartService<IApiTokenProvider>();

            // Wraps synchronous steps as successful results so they fit the same Task<Result>
            // sequence.
            yield return () => Result.Success()
                .IfSuccess(EnableThrottlingControls);
            yield return () => Task.FromResult(SubscribeOnRecorderMessages());
            yield return () => Result.Success()
                .IfSuccess(ReportQueueSettingsStatus);

            yield return () => ProcessingManager.Start();
            yield return () => TransportingManager.Start();

            yield return () => Task.FromResult(Result.Success()
                .IfSuccess(() => ReportMetrics()));

            // Starts after both managers, since new items are forwarded to ProcessingManager
            // through OnQueueItemReceived.
            yield return () => StartService<IQueueItemProvider>();
            yield return () => StartService<ResetQueueManager>();

            // A missing monitor counts as a successful start, which matches InitUsageMonitor
            // leaving it null after a failure.
            yield return () => SystemUsageMonitor?.Start() ?? Task.FromResult(Result.Success());
        }

        /// <summary>
        /// Resolves the service from the container by TService and awaits its Start, logging the
        /// name and wrapping any exception in a failure result.
        /// </summary>
        private Task<Result> StartService<TService>() where TService : IQueueService
        {
            var serviceName = typeof(TService).Name;
            Logger.LogInformation($"Starting {serviceName}...");
            return Result.Try(() => Container.Resolve<TService>().Start()
                    .IfSuccess(() => Logger.LogInformation($"{serviceName} started.")),
                $"Failed to start {serviceName}.");
        }

        #endregion
    }
}
