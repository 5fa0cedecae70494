namespace UiPath.TaskMining.Uploader.App.Core.Model
{
    /// <summary>
    /// What the login view shows: the sign-in, the restore of the stored session, or the sign-in in progress.
    /// </summary>
    public enum ViewState
    {
        NoAccount,
        RestoringAccount,
        ResolvingAccount
    }
}
