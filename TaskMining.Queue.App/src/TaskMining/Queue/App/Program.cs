/*
 * Starts the queue application. Main first builds a fallback logger and status reporter under the
 * AppData fallback directory, so failures before settings load can still be logged and reported.
 * It then parses the arguments. On success, Run resolves the directories and loads settings from
 * the JSON config, then rebuilds logging at the configured logs directory. Last, it hooks the
 * exception handlers and runs the Windows Forms loop with QueueApplicationContext. The static
 * fields are shared state that is replaced as startup progresses, and handlers and catch blocks
 * use whichever instance is current.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Net;
using System.Windows.Forms;
using CommandLine;
using CommandLine.Text;
using Microsoft.Extensions.Logging;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using UiPath.ProcessDiscovery.Queue.Communication.Status;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;
using QueueSettings = UiPath.ProcessDiscovery.Queue.Settings.QueueSettings;

namespace TaskMining.Queue.App
{
    internal static class Program
    {
        /// <summary>
        /// Expanded wherever it is used, so the AppData variable must exist beforehand; Main
        /// guarantees this.
        /// </summary>
        private const string FallbackWorkingDirectory = @"%AppData%\Task Mining\.queueFallback";

        private static FileSystem FileSystem;
        private static ILoggerFactory LoggerFactory;
        private static ILogger Logger;
        private static FileSystemQueueStatusReporter StatusReporter;

        [STAThread]
        private static void Main(string[] args)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // ExpandEnvironmentVariables leaves an undefined %AppData% as literal text, so the
            // variable is filled from the special folder to make the fallback path expand.
            if (Environment.GetEnvironmentVariable("AppData") == null)
                Environment.SetEnvironmentVariable("AppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            FileSystem = new FileSystem();

            var fallbackWorkingDirectory = new DirectoryInfoWrapper(FileSystem, new DirectoryInfo(Environment.ExpandEnvironmentVariables(FallbackWorkingDirectory)));
            var fallbackLogsDirectory = fallbackWorkingDirectory.GetSubDirectory("Logs");

            // ConfigureLogger creates the fallback Logs directory if it is missing.
            var fallbackLoggerConfig = ConfigureLogger(fallbackLogsDirectory);
            LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
            {
                builder.AddNLog(fallbackLoggerConfig);
            });
            Logger = LoggerFactory.CreateLogger("Queue Fallback");
            StatusReporter = new FileSystemQueueStatusReporter(fallbackWorkingDirectory, LoggerFactory.CreateLogger<FileSystemQueueStatusReporter>());

            try
            {
                var parser = new Parser(with => with.HelpWriter = Console.Out);
                var result = parser.ParseArguments<Options>(args);
                // Parse failures (thrown by OnParseErrors) and exceptions rethrown from Run land
                // in the catch below. By then Logger and StatusReporter may already be the
                // instances Run created.
                result.WithParsed(Run)
                    .WithNotParsed(errs => OnParseErrors(result));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to start Queue application");
                StatusReporter.ReportInitialization(QueueInitStatus.Exception(ex));
            }
        }

        private static void OnParseErrors(ParserResult<Options> parserResult)
        {
            // Disables the auto help and version lines and wraps at 80 columns, producing only the
            // parsing-error text for the exception message.
            var helpText = HelpText.AutoBuild(parserResult, h =>
             {
                 h.AutoHelp = false;
                 h.AutoVersion = false;
                 return HelpText.DefaultParsingErrorsHandler(parserResult, h);
             }, e => e, false, 80);

            // Thrown rather than returned so that Main's catch logs the failure and reports the
            // initialization status.
            throw new Exception($"Failed to parse input args: {helpText}");
        }

        private static void Run(Options options)
        {
            var expandedFallbackWorkingDirectory = Environment.ExpandEnvironmentVariables(FallbackWorkingDirectory);
            // Options left unset fall back to the same fallback directory and its Logs subfolder
            // that Main's fallback logger uses.
            var workingDirectory = new DirectoryInfoWrapper(FileSystem, options.WorkingDirectory ?? new DirectoryInfo(expandedFallbackWorkingDirectory));
            var logsDirectory = new DirectoryInfoWrapper(FileSystem, options.LogsDirectory ?? new DirectoryInfo(Path.Combine(expandedFallbackWorkingDirectory, "Logs")));

            // Replaced so that initialization status is written under the chosen working directory
            // rather than the fallback one.
            StatusReporter = new FileSystemQueueStatusReporter(workingDirectory, LoggerFactory.CreateLogger<FileSystemQueueStatusReporter>());

            try
            {
                var configFileFullName = workingDirectory.MakeAbsolutePath(options.ConfigFile.ToString());
                var configFile = FileSystem.FileInfo.FromFileName(configFileFullName);
                // Without the switch, the recorder settings file is the file named Settings inside
                // the working directory.
                var recorderSettingsFile = new FileInfoWrapper(FileSystem, options.RecorderSettingsFile ?? new FileInfo(workingDirectory.MakeAbsolutePath("Settings")));

                var queueSettings = LoadQueueSettings(configFile, workingDirectory, logsDirectory, recorderSettingsFile);

                var loggerConfig = ConfigureLogger(queueSettings.LogsDirectory);

                // Assigns both the local and the static field. ClearProviders drops earlier
                // providers, and the Trace minimum lets every level reach the NLog rule.
                var loggerFactory = LoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
                {
                    builder
                        .ClearProviders()
                        .SetMinimumLevel(LogLevel.Trace)
                        .AddNLog(loggerConfig);
                });

                Logger = loggerFactory.CreateLogger("Queue MAIN");
                // Registered only after the main logger exists, so both handlers log through it.
                Application.ThreadException += OnApplicationThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;

                // Blocks until the application context ends the message loop.
                Application.Run(new QueueApplicationContext(queueSettings, loggerFactory));
            }
            catch (Exception ex)
            {
                StatusReporter.ReportInitialization(QueueInitStatus.Exception(ex));
                // Rethrown so that Main's catch also logs the failure.
                throw;
            }
        }

        /// <summary>
        /// Each call builds its own NLog LogFactory and configuration, creates the logs directory
        /// if needed, and routes all levels to Logs.log in that directory.
        /// </summary>
        private static LoggingConfiguration ConfigureLogger(IDirectoryInfo logsDirectory)
        {
            var loggerConfig = new LoggingConfiguration(new NLog.LogFactory());

            if (!logsDirectory.Exists)
            {
                logsDirectory.Create();
            }

            var generalLogFile = logsDirectory.GetFile("Logs.log").FullName;

            var fileTarget = new FileTarget("logfile")
            {
                FileName = generalLogFile,
                Layout = "${longdate} | ${level:uppercase=true} | ${logger} | ${message} ${exception:format=tostring}",
                ArchiveOldFileOnStartup = true
            };

            loggerConfig.AddRule(NLog.LogLevel.Trace, NLog.LogLevel.Fatal, fileTarget);

            return loggerConfig;
        }

        /// <summary>
        /// Values from the config file win, and the arguments only fill gaps via ??=. The logs
        /// path, whether configured or passed, is made absolute against the final working
        /// directory. BaseDirectory defaults to the working directory's parent. RecorderSettings is
        /// always taken from the argument.
        /// </summary>
        private static QueueSettings LoadQueueSettings(IFileInfo configFile, IDirectoryInfo workingDirectory, IDirectoryInfo logsDirectory, IFileInfo recorderSettingsFile)
        {
            try
            {
                var fileSystem = configFile.FileSystem;
                var queueSettings = SettingParser.Parse(configFile.FullName, fileSystem);

                queueSettings.WorkingDirectory ??= workingDirectory;
                var logsDirectoryPath = queueSettings.WorkingDirectory.MakeAbsolutePath((queueSettings.LogsDirectory ?? logsDirectory).ToString());
                queueSettings.LogsDirectory = fileSystem.DirectoryInfo.FromDirectoryName(logsDirectoryPath);

                queueSettings.BaseDirectory ??= queueSettings.WorkingDirectory.Parent;

                queueSettings.RecorderSettings = recorderSettingsFile;
                return queueSettings;
            }
            catch (Exception ex)
            {
                // Still the fallback logger here, since Run replaces Logger only after settings
                // load.
                Logger.LogError(ex, $"Failed to load queue settings");
                throw;
            }
        }

        private static void OnCurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception; in that case the cast yields null and only
            // the message is logged.
            var exceptionObject = e.ExceptionObject as Exception;
            Logger.LogError(exceptionObject, $"Unhandled exception received");

            // Non-terminating notifications are only logged; when the runtime is terminating,
            // NLog's LogManager is shut down and the process exits with code -1.
            if (e.IsTerminating)
            {
                NLog.LogManager.Shutdown();
                Environment.Exit(-1);
            }
        }

        private static void OnApplicationThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            // Handling this event lets Windows Forms keep the message loop running after an
            // exception on the UI thread, so it is only logged.
            Logger.LogError(e.Exception, $"Application thread exception received");
        }
    }
}
