using TaskMining.Common;
using UiPath.ProcessDiscovery.Queue.Communication.Status.Models;

namespace UiPath.ProcessDiscovery.Queue.Communication.Status
{
    public interface IQueueStatusReporter
    {
        Result Initialize();

        void ReportInitialization(QueueInitStatus status);

        void ReportProgress(QueueProgressStatus status);

        void ReportError(QueueErrorStatus status);

        void ReportAlert(QueueAlertStatus status);

        void ReportAlertDismiss(QueueAlertDismissStatus status);

        void ReportQueueSettingsStatus(QueueSettingsStatus status);
    }
}
