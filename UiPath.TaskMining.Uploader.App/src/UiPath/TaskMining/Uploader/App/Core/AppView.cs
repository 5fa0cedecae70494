using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Views;

namespace UiPath.TaskMining.Uploader.App.Core
{
    /// <summary>
    /// A view whose model initializes each time the view is shown, with the navigation state.
    /// </summary>
    public abstract class AppView<TViewModel> : View<TViewModel> where TViewModel : ViewModel
    {
        protected override async void OnNavigatedTo(INavigationHandle handle)
        {
            base.OnNavigatedTo(handle);
            await ViewModel.InitializeAsync(handle.Context);
        }
    }
}
