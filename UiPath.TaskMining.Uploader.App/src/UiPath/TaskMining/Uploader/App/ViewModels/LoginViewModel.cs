/*
 * Drives the sign-in screen: it restores a saved session on start, or runs an interactive sign-in
 * against either the configured service URL or a user-entered one. Both paths end by recording a
 * user authority in the shared AppStore and calling FinalizeOperation, which on the UI thread
 * clears Busy and either navigates to tenant selection or shows an error. Sign-in work runs on a
 * background task and reports progress through ViewState, SignInState and AuthUri, which raise
 * change notifications for the bound view. The refresh token issued by the HTTP handler is copied
 * into the stored authority so a later restore can reuse it.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Commands;
using UiPath.TaskMining.Uploader.App.Core.Services;
using UiPath.TaskMining.Uploader.App.Models;
using UiPath.TaskMining.Uploader.App.Views;

using AppSettings = TaskMining.Uploader.App.Core.Model.AppSettings;
using AppSettingsHelper = TaskMining.Uploader.App.Core.Helpers.AppSettingsHelper;
using DiscoveryClient = TaskMining.Portal.Client.Discovery.DiscoveryClient;
using DiscoveryEndpoints = TaskMining.Portal.Client.Discovery.DiscoveryEndpoints;

namespace UiPath.TaskMining.Uploader.App.ViewModels
{
    public class LoginViewModel : AppViewModel
    {
        private readonly SignInService _signInService;

        private SignInState _signInState;
        private ViewState _viewState;
        private string _authUri;
        private string _serviceUrl;

        private IConfiguration _config;
        AppStore _store;
        private string _customUrlError { get; set; }


        /// <summary>
        /// The base class receives the Endpoints section bound to EnvironmentConfig, and ServiceUrl
        /// starts as the configured value, so SignInExecute can tell whether the user edited it.
        /// </summary>
        public LoginViewModel(
            AppStore store, 
            IConfiguration config,
            IAppNavigation navigation,
            SignInService signInService) : base (store, config.GetSection("Endpoints").Get<EnvironmentConfig>(), navigation)
        {
            _signInService = signInService;
            _store = store;
            _config = config;
            _serviceUrl = _config.GetValue<string>("ServiceUrl");

            SignInCommand = new DelegateCommand(SignInExecute);
        }

        public ViewState ViewState
        {
            get => _viewState;
            private set
            {
                _viewState = value;
                RaisePropertyChanged(nameof(ViewState));
            }
        }

        public SignInState SignInState
        {
            get => _signInState;
            private set
            {
                _signInState = value;
                RaisePropertyChanged(nameof(SignInState));
            }
        }

        public string AuthUri
        {
            get => _authUri;
            set
            {
                _authUri = value;
                RaisePropertyChanged(nameof(AuthUri));
            }
        }

        public string ServiceUrl
        {
            get => _serviceUrl; 
            set
            {
                _serviceUrl = value;
                RaisePropertyChanged(nameof(ServiceUrl));
            }
        }

        public IDelegateCommand SignInCommand { get; }

        /// <summary>
        /// With no stored authority, or one without auth, the view goes straight to NoAccount and
        /// nothing else runs.
        /// </summary>
        public override async Task InitializeAsync(object context = null)
        {
            if (_store.Authority == null || !_store.Authority.HasAuth)
            {
                ViewState = ViewState.NoAccount;
                return;
            }

            Busy = true;
            ViewState = ViewState.RestoringAccount;

            await Task.Delay(5000);

            var result = await _signInService.RestoreSessionAsync();
            if (result.Successful)
            {
                // On a restored session the new handler's refresh token replaces the stored one
                // before UseAuthority re-applies the authority.
                _store.HttpHandler = result.HttpClientHandler;
                _store.Authority.RefreshToken = _store.HttpHandler.RefreshToken;
                _store.UseAuthority(_store.Authority);
                // FinalizeOperation marshals to the UI thread itself, so running it from the
                // thread pool is fine; any exception it throws falls back to NoAccount with the
                // exception message shown.
                _ = Task.Run(() =>
                {
                    try
                    {
                        FinalizeOperation();
                    }
                    catch (Exception ex)
                    {
                        ViewState = ViewState.NoAccount;
                        FinalizeOperation(false, ex.Message);
                    }
                });

            }
            else
            {
                // A failed restore clears the refresh token and re-applies the authority, so the
                // rejected token is not offered again on the next start.
                _store.Authority.RefreshToken = null;
                _store.UseAuthority(_store.Authority);
                Busy = false;
                ViewState = ViewState.NoAccount;
            }

        }

        /// <summary>
        /// Validates the URL synchronously, picks endpoints and auth settings, then does sign-in,
        /// discovery and claim reading on a background task.
        /// </summary>
        private void SignInExecute(object _)
        {
            Busy = true;

            if (!IsValidServiceUrl(_serviceUrl))
            {
                CustomUrlError = "Bad Url";
                Busy = false;
                return;
            }

            CustomUrlError = null;


            AppSettings updatedAppSettings = null;

            // Only a URL that differs from the configured one rewrites appsettings.json; the
            // returned settings then supply both endpoints and auth, otherwise the inherited
            // Environment and the config's Auth section are used.
            if (_serviceUrl != _config.GetValue<string>("ServiceUrl"))
            {
                updatedAppSettings = AppSettingsHelper.UpdateSettingsByCustomUrl(_serviceUrl, "appsettings.json");
            }

            var endpoints = updatedAppSettings != null ? updatedAppSettings.Endpoints : Environment;

            var authConfig = updatedAppSettings != null ? updatedAppSettings.Auth : _config.GetSection("Auth").Get<AuthConfig>();

            _ = Task.Run(async () =>
             {
                 var authoritySource = new TaskCompletionSource<UserAuthority>();
                 try
                 {
                     ViewState = ViewState.ResolvingAccount;
                     SignInState = SignInState.None;

                     // Progress<T> is created inside Task.Run, where no UI synchronization context
                     // is captured, so its callbacks run on the thread pool.
                     var progress = new Progress<SignInState>(state => SignInState = state);

                     var result = await _signInService.SignInAsync(url => AuthUri = url, authConfig, progress).ConfigureAwait(continueOnCapturedContext: false);
                     if (result.Successful)
                     {
                         // use Dispatcher class to avoid minimizeing problem
                         Dispatcher.Invoke(() => App.Current.MainWindow?.Activate());

                         // short time while window really activates, awaited before leaving the view
                         var activationDelay = Task.Delay(TimeSpan.FromSeconds(1));

                         var discoveryEndpoints = new DiscoveryEndpoints(endpoints.DiscoveryService);

                         var client = new DiscoveryClient(
                             new Portal.Client.Core.PortalAuthority(result.HttpClientHandler),
                             discoveryEndpoints);

                         var baseUri = new Uri(discoveryEndpoints.BaseUri);

                         var discoveryResult = await client.Discovery.GetServiceDiscoveryAsync().ConfigureAwait(continueOnCapturedContext: false);
                         // MakeRelativeUri strips the discovery base: if the organization URL is
                         // the base followed by one path segment, only that segment is passed to
                         // GetOrganizationInfoAsync.
                         var relativeUri = baseUri.MakeRelativeUri(new Uri(discoveryResult.OrganizationUrl));

                         var organizationInfo = await client.Discovery.GetOrganizationInfoAsync(relativeUri.ToString()).ConfigureAwait(continueOnCapturedContext: false);

                         Store.HttpHandler = result.HttpClientHandler;

                         // Claims are grouped by type and multiple values joined with spaces, e.g.
                         // two "email" claims "a" and "b" become "a b". A missing email,
                         // first_name or last_name claim throws KeyNotFoundException, which the
                         // catch below turns into NoAccount and an error.
                         var claims = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler()
                           .ReadJwtToken(result.HttpClientHandler.AccessToken).Claims
                           .ToLookup(x => x.Type, x => x.Value)
                           .ToDictionary(x => x.Key, g => g.Aggregate((l, r) => l + " " + r));

                         UserAuthority userAuthority = new()
                         {
                             Email = claims["email"],
                             UserName = claims["first_name"] + " " + claims["last_name"],
                             RefreshToken = result.HttpClientHandler.RefreshToken,
                             Organization = new OrganizationInfo()
                             {
                                 Id = organizationInfo.Id,
                                 LogicalName = organizationInfo.LogicalName
                             }
                         };

 
                         authoritySource.TrySetResult(userAuthority);

                         // The store now holds the new handler and authority, with the refresh
                         // token that InitializeAsync later restores from.
                         _store.UseAuthority(userAuthority);

                         await activationDelay;

                         FinalizeOperation();
                     }
                     else
                     {
                         // A failed sign-in leaves the store untouched and shows the service's
                         // error message, or the default text if it is null.
                         authoritySource.TrySetCanceled();
                         ViewState = ViewState.NoAccount;
                         FinalizeOperation(false, result.ErrorMessage);
                     }
                 }
                 catch (Exception ex)
                 {
                     ViewState = ViewState.NoAccount;
                     FinalizeOperation(false, ex.Message);
                 }
                 finally
                 {
                     // Runs on success and failure alike, so the view never keeps showing a stale
                     // sign-in step.
                     SignInState = null;
                 }
             });
        }

        public string CustomUrlError
        {
            get => _customUrlError;
            set 
            {
                _customUrlError = value;
                RaisePropertyChanged("CustomUrlError");
            }
        }
        /// <summary>
        /// All UI-facing effects go through Dispatcher.Invoke because callers run on background
        /// threads; errors fall back to a generic message when none is given.
        /// </summary>
        private void FinalizeOperation(bool success = true, string errorMessage = null)
        {
            Dispatcher.Invoke(() =>
            {
                Busy = false;

                if (success)
                {
                    NavigationService?.Navigate<SelectTenantView>();
                }
                else
                {
                    ErrorMessage = errorMessage ?? "Unknown error has occured";
                }
            });
        }


        /// <summary>
        /// Null or empty is rejected first; otherwise an absolute https URI or the looser
        /// IPv4/localhost check passes.
        /// </summary>
        private bool IsValidServiceUrl(string url)
        {
            return url != null && url != "" && (IsURLValid(url) || IsIPV4AddressValid(url));
        }
        private bool IsURLValid(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult)
                && uriResult.Scheme == Uri.UriSchemeHttps;
         }

        private bool IsIPV4AddressValid(string ip)
        {
            if (ip.Contains("localhost"))
            {
                return true;
            }
            var matchingGroup = ip.Split('.');
            return matchingGroup.Length == 4;
        }
    }
}
