namespace UiPath.TaskMining.Uploader.App.Models
{
    /// <summary>
    /// How the number of actions found compares with the limits.
    /// </summary>
    public enum DirectoryScanningThreshold
    {
        LessThanMin,
        LessThanEnough,
        MoreThanEnough
    }
}
