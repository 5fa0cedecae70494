namespace UiPath.TaskMining.Uploader.App.Core.Services
{
    public interface IAnalyzerGatewayService
    {
        /// <summary>
        /// Tells the analyzer gateway that a study's files were uploaded; false when it could not be told.
        /// </summary>
        bool TryNotifyUpload(string studyName, int uploadedFiles);
    }
}
