namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    /// Handed to the view left, which may keep the frame where it is.
    /// </summary>
    public interface INavigatingFromHandle
    {
        void Cancel();
    }
}
