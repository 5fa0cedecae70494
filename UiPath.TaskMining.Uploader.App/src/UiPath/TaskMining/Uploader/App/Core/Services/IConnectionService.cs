namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    /// <summary>
    /// Declares no members, so it places no requirement on an implementing type.
    /// </summary>
    public interface IConnectionService
    {
    }
}
