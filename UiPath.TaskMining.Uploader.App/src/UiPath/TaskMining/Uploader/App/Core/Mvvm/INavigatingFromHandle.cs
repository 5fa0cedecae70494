namespace UiPath.TaskMining.Uploader.App.Core.Mvvm
{
    /// <summary>
    /// Handed to the view left.
    /// </summary>
    public interface INavigatingFromHandle
    {
    }
}
