namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// Type of SelectTenantViewModel.State, which nothing assigns.
    /// </summary>
    public enum ViewModelState
    {
    }
}
