/*
 * Code-behind for the tenant selection view; its constructor calls the view model's
 * InitializeSynchronously right after InitializeComponent.
 */
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Views;
using UiPath.TaskMining.Uploader.App.ViewModels;

namespace UiPath.TaskMining.Uploader.App.Views
{
    /// <summary>
    /// Interaction logic for SelectTenantView.xaml
    /// </summary>
    public partial class SelectTenantView : View<SelectTenantViewModel>
    {
        public SelectTenantView()
        {
            InitializeComponent();
            ViewModel.InitializeSynchronously();
        }
    }
}
