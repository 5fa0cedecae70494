namespace UiPath.ProcessDiscovery.Queue.Interfaces
{
    public enum SandboxInitResult
    {
        NotRequired = 0,
        Failed = 1,
        EngineFallback = 2,

        // the sandbox host reports the generic states, an engine initializer reads them under its own names
        NotWarmedUp = NotRequired,
        EngineWarmupFailed = Failed,
    }
}
