/*
 * Starts the WPF uploader, or, when launched with a single --oidc= argument, passes an OIDC
 * authorization response to a callback manager without creating the App. On normal startup,
 * DefaultWindow is shown before the generic host is built, because ConfigureServices registers
 * that window and wraps its frame in the navigation service. After the host starts, the last
 * upload history entry is copied into AppStore and the login page opens. Dispatcher exceptions are
 * logged and shown instead of ending the process, and on exit the host is given two seconds to
 * stop.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using IdentityModel.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NLog.Config;
using NLog.Extensions.Logging;
using NLog.Targets;
using TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.ViewModels;
using UiPath.TaskMining.Uploader.App.Views;

namespace UiPath.TaskMining.Uploader.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Stays null until OnStartup builds it; Services and the exception handler depend on it.
        /// </summary>
        private IHost _host;
        private ILogger<App> _logger;
        /// <summary>
        /// Created in OnStartup before the host, so that ConfigureServices can register it and take
        /// its navigation frame.
        /// </summary>
        private DefaultWindow _mainWindow;
        public string BasePath { get; set; }

        /// <summary>
        /// Runs inside Host.Build, so _mainWindow must already exist. As a side effect it sets
        /// BasePath and creates the log directory.
        /// </summary>
        private void ConfigureServices(
            IConfiguration configuration, IServiceCollection services)
        {
            // Registering basic services
            services.AddSingleton(this);
            services.AddSingleton(_mainWindow);
            services.AddSingleton(configuration);

            configuration.GetValue<string>(EndpointsConstants.ServiceUrlConfig);

            // Navigation system
            var navigation = new AppNavigation(_mainWindow.GetNavigationFrame().NavigationService);
            // A single navigation instance, bound to the main window's frame, is shared by
            // everything that resolves IAppNavigation.
            services.AddSingleton<IAppNavigation>(navigation);

            // Configurations
            var configAuth = configuration.GetSection(EndpointsConstants.AuthConfigSection);
            var configEnv = configuration.GetSection(EndpointsConstants.EndpointsConfigSection);
            var appData = configuration.GetSection(EndpointsConstants.AppDataConfigSection);
            var limits = configuration.GetSection(EndpointsConstants.LimitsConfigSection);
            var uploading = configuration.GetSection(EndpointsConstants.UploadingConfigSection);

            // Logging to file storage
            BasePath = InitApplicationBasePath(appData);
            // NLog replaces the default providers. Trace is only the floor here; the NLog rules
            // decide what is actually written.
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(LogLevel.Trace);
                loggingBuilder.AddNLog(ConfigureNLog(BasePath));
            });

            services.Configure<AuthConfig>(configAuth);
            services.Configure<EnvironmentConfig>(configEnv);
            services.Configure<AppDataConfig>(appData);
            services.Configure<LimitsConfig>(limits);
            services.Configure<UploadingConfig>(uploading);

            // Services
            services.AddSingleton<IConnectionService, ConnectionService>();
            services.AddSingleton<IFileSystemService, FileSystemService>();
            services.AddSingleton<AppStore>();
            services.AddTransient<SignInService>();
            services.AddSingleton<UploadHistoryService>();
            services.AddTransient<IAnalyzerGatewayService, AnalyzerGatewayService>();

            // View Models registration
            services.AddScoped<LoginViewModel>();

            services.AddScoped<SelectTenantViewModel>();

            services.AddScoped<StartUploadViewModel>();

            services.AddScoped<UploadViewModel>();
        }

        /// <summary>
        /// A BasePath such as %LOCALAPPDATA%\Logs is expanded, while a null section or an empty
        /// value falls back to the current directory. The folder is created when missing, so the
        /// log file target always has a directory.
        /// </summary>
        static string InitApplicationBasePath(IConfigurationSection appData)
        {
            // Root path
            var basePath = appData?.GetValue<string>(nameof(AppDataConfig.BasePath));
            var resultedPath = !string.IsNullOrEmpty(basePath)
                ? Environment.ExpandEnvironmentVariables(basePath)
                : Directory.GetCurrentDirectory();
            if (!Directory.Exists(resultedPath))
            {
                Directory.CreateDirectory(resultedPath);
            }

            return resultedPath;
        }

        private static LoggingConfiguration ConfigureNLog(string basePath)
        {
            // The date is formatted once, when the configuration is built, so a session that runs
            // past midnight keeps writing to the start day's file.
            var logFileName = $"{DateTime.Now:yyyy-MM-dd}-studyuploader.log";
            var logFilePath = Path.Combine(basePath, logFileName);
            var config = new LoggingConfiguration();
            var logfile = new FileTarget("logfile") {FileName = logFilePath};
            logfile.Layout = "${longdate} | ${level:uppercase=true} | ${logger} | ${message} ${exception:format=tostring}";
            var logconsole = new ConsoleTarget("logconsole");
            logconsole.Layout = logfile.Layout;
            // The console gets Info and above and the file gets Debug and above; Trace messages
            // reach neither.
            config.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, logconsole);
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logfile);
            
            return config;
        }
        
        
        
        [STAThread]
        public static void Main(string[] args)
        {
            // Only exactly one argument with the --oidc= prefix takes the sign-in path: the prefix
            // is stripped and the rest is passed on. Any other arguments start the app normally.
            if (args.Length == 1 && args[0].StartsWith("--oidc="))
            {
                ProceedOidcSignInRequest(args[0].Remove(0, "--oidc=".Length));
            }
            else
                StartApp();
        }

        /// <summary>
        /// The state value is what OidcCallbackManager is constructed with, so a response without
        /// one is only reported on the console. The client call is blocked on, so Main does not
        /// return before it finishes.
        /// </summary>
        private static void ProceedOidcSignInRequest(string rawAuthResponse)
        {
            var authResponse = new AuthorizeResponse(rawAuthResponse);
            if (!string.IsNullOrWhiteSpace(authResponse.State))
            {
                Console.WriteLine("Found state: " + authResponse.State);
                var callbackManager = new OidcCallbackManager(authResponse.State);
                Task.Run(() => callbackManager.RunClient(rawAuthResponse)).GetAwaiter().GetResult();
            }
            else
            {
                Console.WriteLine("Error: no state on response");
            }
        }

        private static void StartApp()
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        public App()
        {
            // Set process-wide before any service is resolved, so later connections made through
            // ServicePointManager use TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            this.DispatcherUnhandledException += HandleUnhandledException;
        }

        public static App Current => Application.Current as App;

        public IServiceProvider Services => _host.Services;

        /// <summary>
        /// Because this method is async void, the exception rethrown by the catch is raised on the
        /// dispatcher and also reaches HandleUnhandledException, which shows a second box.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            try
            {
                _mainWindow = new DefaultWindow();
                _mainWindow.Show();
                _host = Host
                    .CreateDefaultBuilder()
                    .ConfigureAppConfiguration((context, builder) =>
                    {
                        builder.SetBasePath(System.IO.Directory.GetCurrentDirectory());
                        builder.AddJsonFile("appsettings.json", optional: true, reloadOnChange: true);
                    })
                    .ConfigureServices((context, services) => { ConfigureServices(context.Configuration, services); })
                    .Build();
                // Resolved before StartAsync, so start-up can be logged. If Build throws, _logger
                // stays null, which is why other methods call it null-conditionally.
                _logger = Services.GetRequiredService<ILogger<App>>();
                await _host.StartAsync();
                _logger.LogInformation($"Uploader app version: {typeof(App).Assembly.GetName().Version}");

                // pull the previous store data from local file
                await TryLoadStoreFromHistory();

                // Navigate to login page
                Services.GetRequiredService<IAppNavigation>().Navigate<LoginView>();
            }
            catch (Exception exception)
            {
                var errorMessage =
                    $"Application initialization failed.\nIf the problem persists please reach out to support.\nError details: {exception.Message}";
                MessageBox.Show(_mainWindow, errorMessage, "Error");
                throw;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// A null entry means there is no earlier session, and nothing changes. Otherwise the
        /// email, directory and study name are copied into the AppStore singleton.
        /// </summary>
        private async Task TryLoadStoreFromHistory()
        {
            _logger?.LogInformation("Trying to access previous uploads history...");
            var historyService = Services.GetRequiredService<UploadHistoryService>();
            var historyEntry = await historyService.TryLoadLastEntry();
            if (historyEntry != null)
            {
                _logger?.LogInformation("Recovering the data from last session: " + historyEntry.Email + " | " +
                                        historyEntry.Directory + " | " + historyEntry.StudyName);

                var appStore = this.Services.GetService<AppStore>();
                appStore.PreviousEmail = historyEntry.Email;
                appStore.Directory = historyEntry.Directory;
                appStore.StudyName = historyEntry.StudyName;
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _logger?.LogInformation("Exiting the app");
            // Waits at most two seconds for hosted services to stop, then disposes the host (none after a failed start).
            using (_host)
            {
                _host?.StopAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }

            base.OnExit(e);
        }

        /// <summary>
        /// Marks every dispatcher exception as handled so the app keeps running. It prefers the
        /// container's window and falls back to the field while the host is not yet built.
        /// </summary>
        private void HandleUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            DefaultWindow mainWindow = _host?.Services.GetRequiredService<DefaultWindow>() ?? _mainWindow;
            e.Handled = true;
            _logger?.LogError(e.Exception, $"Message: {e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}");
            MessageBox.Show(mainWindow, $"Message: {e.Exception.Message}{Environment.NewLine}{e.Exception.StackTrace}", "Unhandled error");
        }
    }
}
