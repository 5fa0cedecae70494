using Microsoft.Extensions.DependencyInjection;

namespace UiPath.TaskMining.Uploader.App.Core.Mvvm.Views
{
    /// <summary>
    /// A page bound to its view model, taken from the app's services.
    /// </summary>
    public abstract class View<TViewModel> : View where TViewModel : ViewModel
    {
        protected View()
        {
            ViewModel = App.Current.Services.GetRequiredService<TViewModel>();
            ViewModel.SetDispatcher(Dispatcher);
            DataContext = ViewModel;
        }

        public TViewModel ViewModel { get; }
    }
}
