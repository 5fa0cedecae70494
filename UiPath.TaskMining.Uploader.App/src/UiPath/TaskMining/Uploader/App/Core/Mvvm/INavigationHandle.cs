namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    /// Handed to the view shown.
    /// </summary>
    public interface INavigationHandle
    {
        /// <summary>
        /// The state given to Navigate.
        /// </summary>
        object Context { get; }
    }
}
