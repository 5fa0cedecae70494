/*
 * Hosts the frame that the app's navigation service drives and shows the entry assembly version.
 * It opens the log folder in Explorer, and if starting Explorer fails it shows the folder's path
 * instead.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace UiPath.TaskMining.Uploader.App
{
    public partial class DefaultWindow : Window
    {
        public DefaultWindow()
        {
            InitializeComponent();
            // Shows "alpha build" when the entry assembly or its version is unavailable.
            VersionTextBlock.Text = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "alpha build";
        }

        public Frame GetNavigationFrame() => NavigationFrame;

        private void HandleOpenLogsDirectory(object sender, RoutedEventArgs e)
        {
            var app = App.Current;
            var defaultError =
                $"Application was denied access to open logs directory, please navigate to {app.BasePath} to view the logs.";
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", app.BasePath);
            }
            catch
            {
                MessageBox.Show(defaultError, "Error");
            }
        }
    }
}
