namespace UiPath.TaskMining.Uploader.App.Core.Helpers
{
    public static class AppVersionHelper
    {
        /// <summary>
        /// The uploader's version, as the study service and the dataset metadata record it.
        /// </summary>
        public static string GetAppVersion() => typeof(AppVersionHelper).Assembly.GetName().Version.ToString();
    }
}
