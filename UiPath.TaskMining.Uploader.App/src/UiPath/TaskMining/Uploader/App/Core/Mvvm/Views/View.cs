using System.Windows.Controls;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm.Views
{
    /// <summary>
    /// A page that AppNavigation tells when it is left and when it is shown.
    /// </summary>
    public abstract class View : Page
    {
        public void NavigatingFrom(INavigatingFromHandle handle)
        {
        }

        public void NavigatedTo(INavigationHandle handle)
        {
            OnNavigatedTo(handle);
        }

        protected virtual void OnNavigatedTo(INavigationHandle handle)
        {
        }

        /// <summary>
        /// The cached page is shown again.
        /// </summary>
        public virtual void OnReload()
        {
        }
    }
}
