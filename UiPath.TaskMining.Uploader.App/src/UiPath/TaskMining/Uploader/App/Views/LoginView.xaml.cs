/*
 * Code-behind for the login screen: it opens and copies links, selects a text box's contents on
 * mouse click, and reveals the service URL.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using UiPath.TaskMining.Uploader.App.Core;
using UiPath.TaskMining.Uploader.App.ViewModels;

namespace UiPath.TaskMining.Uploader.App.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : AppView<LoginViewModel>
    {
        public LoginView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handled stops the built-in navigation; the URI is opened by the shell's default handler
        /// instead.
        /// </summary>
        private void HandleHyperlinkRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }

        /// <summary>
        /// The URI comes from the element's Tag. When the sender is not a FrameworkElement or the
        /// Tag is not a string, nothing happens and the event stays unhandled.
        /// </summary>
        private void HandleCopyUri(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element)
            {
                var uri = element.Tag as string;
                if (uri != null)
                {
                    e.Handled = true;
                    Clipboard.SetText(uri);
                }
            }
        }

        private void HandleSelectAllTextRequest(object sender, MouseButtonEventArgs e)
        {
            var box = (sender as TextBox);
            if (box != null)
            {
                e.Handled = true;
                box.SelectAll();
            }
        }

        /// <summary>
        /// One-way switch: the button hides and the label and value appear, and nothing here hides
        /// them again.
        /// </summary>
        private void ServiceUrlButton_Click(object sender, RoutedEventArgs e)
        {
            ServiceUrlButton.Visibility = Visibility.Hidden;
            ServiceUrlLabel.Visibility = Visibility.Visible;
            ServiceUrlValue.Visibility = Visibility.Visible;
        }
    }
}
