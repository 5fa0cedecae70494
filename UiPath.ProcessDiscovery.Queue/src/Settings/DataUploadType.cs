namespace UiPath.ProcessDiscovery.Queue.Settings
{
    // member names are the "UploadType" values of the settings file
    public enum DataUploadType
    {
        none,
        nsf,
        continuous,
        ondemand
    }
}
