/*
 * Contract for delivering processed items: initialize, start with a listener that receives alerts,
 * errors, per-item completion and state changes, then schedule items and ask for a reconnect when
 * needed. State names the service phases: working, suspended, reconnecting and stopped.
 */
using System.Threading;
using System.Threading.Tasks;
using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;
using UiPath.ProcessDiscovery.Queue.Exceptions;

namespace UiPath.ProcessDiscovery.Queue.DataUpload
{
    public interface ITransportingService
    {
        Result Initialize();

        Task<Result> Start(IEventsListener listener, CancellationToken cancellation = default);

        Task<Result> ScheduleItemTransport(TransportingData item, CancellationToken schedulingCancellation = default);

        void ReconnectRequest();

        public interface IEventsListener
        {
            void OnTransportingAlertDismiss(QueueAlertCode alertCode);

            void OnTransportingAlert(QueueAlert alert);

            void OnTransportingError(QueueError error);

            void OnItemTransportingFinished(TransportingData transportingData, Result transportingResult);

            void OnStateChanged(State state);
        }

        public enum State
        {
            Working,
            Suspended,
            Reconnecting,
            Stopped
        }
    }
}
