/*
 * Code-behind for the upload page, binding it to UploadViewModel and starting that model's
 * initialization each time the page is navigated to.
 */
using UiPath.TaskMining.Uploader.App.Core.Mvvm;
using UiPath.TaskMining.Uploader.App.Core.Mvvm.Views;
using UiPath.TaskMining.Uploader.App.ViewModels;

namespace UiPath.TaskMining.Uploader.App.Views
{
	/// <summary>
	/// Interaction logic for UploadView.xaml
	/// </summary>
	public partial class UploadView : View<UploadViewModel>
	{
		public UploadView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Base navigation handling runs first, then the view model initializes asynchronously
		/// without blocking the navigation.
		/// </summary>
		protected override async void OnNavigatedTo(INavigationHandle handle)
		{
			base.OnNavigatedTo(handle);
			await ViewModel.InitializeAsync();
		}
	}
}
