/*
 * Status codes a queue reports: init, progress, errors, alerts and their dismissal, plus reset,
 * stop and retry-transport.
 */
namespace UiPath.ProcessDiscovery.Queue.Communication.Status.Models
{
    public enum QueueStatusCode
    {
        Init,
        Progress,
        Error,
        Alert,
        AlertDismiss,
        ResetQueue,
        StopQueue,
        RetryTransport
    }
}
