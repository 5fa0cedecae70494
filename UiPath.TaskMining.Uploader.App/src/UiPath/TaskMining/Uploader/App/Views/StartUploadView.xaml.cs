/*
 * Code-behind for the start-upload view: construction loads the XAML and then calls the view
 * model's Initialize, and OnReload forwards to the view model.
 */
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Views;
using UiPath.TaskMining.Uploader.App.ViewModels;

namespace UiPath.TaskMining.Uploader.App.Views
{
    /// <summary>
    /// Interaction logic for StartUploadView.xaml
    /// </summary>
    public partial class StartUploadView : View<StartUploadViewModel>
    {
        public StartUploadView()
        {
            InitializeComponent();
            ViewModel.Initialize();
        }

        public override void OnReload()
        {
            ViewModel.OnReload();
        }
    }
}
