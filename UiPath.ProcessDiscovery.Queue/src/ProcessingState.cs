/*
 * States of processing; AwaitingData, declared first, is the default value 0.
 */
namespace UiPath.ProcessDiscovery.Queue
{
    public enum ProcessingState
    {
        AwaitingData,
        ProcessingData,
        Suspended,
        Stopped
    }
}
