namespace UiPath.ProcessDiscovery.Queue
{
    public enum TransportingState
    {
        Default,
        Initializing,
        Uploading,
        ManualRetry,
        Reconnecting,
        Stopped,
        Disabled,

        // the transporting manager's names for the states the tray shows
        NonInitialized = Default,
        Starting = Initializing,
        Working = Uploading,
        Suspended = ManualRetry
    }
}
