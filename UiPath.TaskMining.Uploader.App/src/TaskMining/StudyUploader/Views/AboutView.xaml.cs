using System.Windows.Controls;

namespace TaskMining.StudyUploader.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Page
    {
    }
}
