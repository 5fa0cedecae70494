/*
 * Signs a user in with OpenID Connect through the system browser, or restores a session from the
 * stored refresh token. Both paths return a SignInResult wrapping a RefreshTokenDelegatingHandler
 * built from the OidcClient and the new tokens. Interactive sign-in runs in a fixed order: prepare
 * the authorize request, hand its URL to the caller, configure the custom URI scheme, open the
 * browser, wait for the callback URL, clean up, and then exchange the response for tokens.
 * Progress goes from Entry through waiting to Final, or back to None on failure. Exceptions are
 * caught and turned into failed results rather than rethrown.
 */
using System;
using System.Threading.Tasks;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Exceptions;
using UiPath.TaskMining.Uploader.App.Core.Helpers;
using UiPath.TaskMining.Uploader.App.Core.Model;
using UiPath.TaskMining.Uploader.App.Models;

namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public class SignInService
    {
        private readonly ILoggerProvider _loggerProvider;
        private readonly IConfiguration _config;
        private readonly AppStore _store;

        public readonly ILogger<SignInService> Logger;

        public SignInService(AppStore store, ILoggerProvider loggerProvider,
            ILogger<SignInService> logger, IConfiguration config)
        {
            _store = store;
            Logger = logger;
            _loggerProvider = loggerProvider;
            _config = config;
        }

        /// <summary>
        /// startUrlCallback is called with the authorize URL before the browser is opened.
        /// </summary>
        public async Task<SignInResult> SignInAsync(
            Action<string> startUrlCallback, AuthConfig auth, IProgress<SignInState> signInProgress = null)
        {
            try
            {
                signInProgress?.Report(SignInState.Entry);

                // The redirect scheme must match the one configured below. No client secret is
                // set, and the hybrid flow with redirect response mode sends the authorize result
                // to that URI.
                OidcClientOptions options = new OidcClientOptions
                {
                    Authority = auth.IdentityService,
                    ClientId = auth.ClientId,
                    ClientSecret = null,
                    RedirectUri = "com.uipath.taskmining.oidc://oidc-signin?client_triggered_redirect=true",
                    Scope = auth.Scopes,
                    FilterClaims = false,
                    LoadProfile = false,
                    ResponseMode = OidcClientOptions.AuthorizeResponseMode.Redirect,
                    Flow = OidcClientOptions.AuthenticationFlow.Hybrid,
                };
                // Routes the OIDC library's own logging to the application's logger provider.
                options.LoggerFactory.AddProvider(_loggerProvider);

                var client = new OidcClient(options);

                Logger.LogInformation("Start OpenID login: authority: " + client.Options.Authority
                                      + ", client: " + client.Options.ClientId + ", redirect url: " + client.Options.RedirectUri);
                signInProgress?.Report(new SignInState.WaitingSignInState());

                // The returned state carries both the start URL and the values
                // ProcessResponseAsync later needs to validate the response, so this same object
                // must be passed to it.
                AuthorizeState state = await client.PrepareLoginAsync().ConfigureAwait(false);
                Logger.LogInformation("Start URL: " + state.StartUrl);

                startUrlCallback(state.StartUrl);

                RegistryProtocolHandlerManager registryConfig = new RegistryProtocolHandlerManager("com.uipath.taskmining.oidc");
                // The callback manager receives the request's state value.
                OidcCallbackManager callbackManager = new OidcCallbackManager(state.State);

                // Configure runs before the browser opens, and Cleanup runs only after RunServer
                // has returned the callback URL.
                registryConfig.Configure();
                BrowserHelper.OpenUri(state.StartUrl);

                Logger.LogInformation("Running callback manager");
                var url = await callbackManager.RunServer();
                registryConfig.Cleanup();

                Console.WriteLine("Response from authorize endpoint received");
                LoginResult result = await client.ProcessResponseAsync(url, state);

                // Progress is reset to None so that progress observers leave the waiting state.
                if (result.IsError)
                {
                    Logger.LogError("OpenID login: failure " + result.Error);
                    signInProgress?.Report(SignInState.None);
                    return SignInResult.Failed("Failed to authorize the user. Please contact support.");
                }

                Logger.LogInformation("OpenID login: acquired access token");
                signInProgress?.Report(SignInState.Final);

                // The client is handed over together with both tokens; AppStore later reads the
                // handler's tokens and listens to its TokenRefreshed event.
                return SignInResult.Success(
                    new RefreshTokenDelegatingHandler(client, result.AccessToken, result.RefreshToken));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Login failed: {ex}");
                signInProgress?.Report(SignInState.None);

                // A SignInException's own message reaches the result; any other error gets the
                // generic retry message.
                return ex is SignInException e
                    ? SignInResult.Failed(ex, e.Message)
                    : SignInResult.Failed(ex, "Task Mining service is temporarily unavailable. Please retry.");
            }
        }

        /// <summary>
        /// Needs only the authority, client id and scopes from the Auth section, because no browser
        /// redirect is involved. The refresh token comes from the authority held in AppStore; if no
        /// authority is stored, the resulting NullReferenceException also ends as a failed result.
        /// </summary>
        public async Task<SignInResult> RestoreSessionAsync()
        {
            try
            {
                AuthConfig auth = _config.GetSection("Auth").Get<AuthConfig>();

                OidcClientOptions options = new OidcClientOptions
                {
                    Authority = auth.IdentityService,
                    ClientId = auth.ClientId,
                    Scope = auth.Scopes,
                };
                options.LoggerFactory.AddProvider(_loggerProvider);

                var client = new OidcClient(options);

                RefreshTokenResult result = await client.RefreshTokenAsync(_store.Authority.RefreshToken).ConfigureAwait(false);
                if (result.IsError)
                {
                    Logger.LogError("OpenID token refresh: failure " + result.Error);
                    // A refused refresh returns Failed without an exception, unlike the catch
                    // below.
                    return SignInResult.Failed("Failed to authorize the user. Please contact support.");
                }

                return SignInResult.Success(new RefreshTokenDelegatingHandler(
                    client, result.AccessToken, result.RefreshToken));
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Signed session restore failed");
                return SignInResult.Failed(ex, "Task Mining service is temporarily unavailable. Please retry.");
            }
        }
    }
}
