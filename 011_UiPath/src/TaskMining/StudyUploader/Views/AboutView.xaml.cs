using System.Windows.Controls;
using UiPath.TaskMining.Uploader.App.Core.Helpers;

namespace TaskMining.StudyUploader.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Page
    {
        public AboutView()
        {
            InitializeComponent();
            VersionText.Text = "Version " + AppVersionHelper.GetAppVersion();
        }
    }
}
