using UiPath.TaskMining.Uploader.App.Config;
using UiPath.TaskMining.Uploader.App.Core.Services;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    /// Base of the app's view models: the session store, the service endpoints and the navigation.
    /// </summary>
    public abstract class AppViewModel : ViewModel
    {
        protected AppViewModel(AppStore store, EnvironmentConfig environment, IAppNavigation navigation)
            : base(navigation)
        {
            Store = store;
            Environment = environment;
        }

        public AppStore Store { get; }

        public EnvironmentConfig Environment { get; }

        /// <summary>
        /// Starts InitializeAsync from a synchronous caller on the UI thread without blocking it; a failure reaches the
        /// dispatcher's unhandled-exception handler.
        /// </summary>
        public async void InitializeSynchronously()
        {
            await InitializeAsync();
        }
    }
}
