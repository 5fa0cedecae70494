/*
 * Holds the queue's icon and fixed English texts for tooltips, menu labels and the close
 * confirmation. Each text is a constant returned by its getter, and no resource lookup or
 * localization happens for it.
 */
using System.Drawing;

namespace TaskMining.Queue.App.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Each get opens the embedded resource stream and builds a new Icon, so the caller owns
        /// every instance and should dispose it.
        /// </summary>
        public static Icon QueueIcon
        {
            get
            {
                using var stream = typeof(Resources).Assembly.GetManifestResourceStream("TaskMining.Queue.App.Properties.QueueIcon.ico");
                return new Icon(stream);
            }
        }

        /// <summary>
        /// Status texts for the processing queue and the upload transport.
        /// </summary>
        public static string TooltipProcessingDefaultStatus => "Queue";
        public static string TooltipStatusAwaitingData => "Queue: awaiting data";
        public static string TooltipStatusProcessingData => "Queue: processing data";

        public static string TooltipTransportDefaultStatus => "Upload: working";
        public static string TooltipTransportInitializingStatus => "Upload: initializing...";
        public static string TooltipTransportReconnectingStatus => "Upload: reconnecting...";
        public static string TooltipTransportStoppedStatus => "Upload: stopped";
        public static string TooltipTransportDisabledStatus => "Upload: disabled, results are kept locally";
        public static string RetryTransportQueueLabel => "Retry upload";

        /// <summary>
        /// One label and one help line for each ThrottlingControlMode value: Default, Auto1, Auto2
        /// and Disabled.
        /// </summary>
        public static string TooltipThrottlingLabel => "Throttling";
        public static string TooltipThrottlingModeDefault => "Default";
        public static string TooltipThrottlingModeDefaultHelp => "Half of the CPU while you are away, a quarter while you work";
        public static string TooltipThrottlingModeAuto1 => "Auto (moderate)";
        public static string TooltipThrottlingModeAuto1Help => "Lowers the CPU use step by step as your own load grows";
        public static string TooltipThrottlingModeAuto2 => "Auto (strong)";
        public static string TooltipThrottlingModeAuto2Help => "Lowers the CPU use steeply as your own load grows";
        public static string TooltipThrottlingModeDisabled => "Disabled";
        public static string TooltipThrottlingModeDisabledHelp => "No throttling: processing always uses up to half of the CPU";

        /// <summary>
        /// Texts for the Close command and its confirmation dialog.
        /// </summary>
        public static string CloseQueueLabel => "Close";
        public static string CloseQueueConfirmationTitle => "Close the queue";
        public static string CloseQueueConfirmationMessage => "Closing the queue stops processing and uploading of captured data. Close it?";
    }
}
