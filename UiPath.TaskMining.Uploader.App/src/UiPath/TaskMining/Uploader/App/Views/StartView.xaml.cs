using System.Windows.Controls;

namespace UiPath.TaskMining.Uploader.App.Views
{
	/// <summary>
	/// Interaction logic for StartView.xaml
	/// </summary>
	public partial class StartView : Page
	{
		public StartView()
		{
			// Builds the elements declared in StartView.xaml; named controls are null before this
			// call.
			InitializeComponent();
		}
	}
}
