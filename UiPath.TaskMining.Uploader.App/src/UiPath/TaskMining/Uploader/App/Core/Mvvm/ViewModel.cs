/*
 * Common state for view models: Ready, Busy and ErrorMessage raise a change notice on every set,
 * even when the value is unchanged, and subclasses supply InitializeAsync to load from an optional
 * context.
 */
using System.Threading.Tasks;
using System.Windows.Threading;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    ///     Base class for all ViewModel classes in the application.
    ///     It provides support for property change notifications.
    /// </summary>
    public abstract class ViewModel : ObservableModel
    {
        private bool _ready;
        private string _errorMessage;
        private bool _busy;

        public abstract Task InitializeAsync(object context = null);

        protected ViewModel()
        {
        }

        /// <summary>
        /// Null until SetDispatcher is called; nothing else here assigns it.
        /// </summary>
        protected Dispatcher Dispatcher { get; private set; }

        public bool Ready
        {
            get => _ready;
            set
            {
                _ready = value;
                RaisePropertyChanged();
            }
        }

        public bool Busy
        {
            get => _busy;
            set
            {
                _busy = value;
                RaisePropertyChanged();
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Only the constructor taking a navigation service sets this; the parameterless
        /// constructor leaves it null.
        /// </summary>
        protected IAppNavigation NavigationService { get; }

        public void SetDispatcher(Dispatcher dispatcher)
        {
            Dispatcher = dispatcher;
        }

        protected ViewModel(
            IAppNavigation navigationService)
        {
            NavigationService = navigationService;
        }
        
        /// <summary>
        /// Empty by default, so overriding it is optional.
        /// </summary>
        public virtual void OnReload()
        {
            
        }
    }
}
