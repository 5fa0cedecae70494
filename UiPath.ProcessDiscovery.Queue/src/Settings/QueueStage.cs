/*
 * Names a queue stage and the executor whose properties configure it.
 */
namespace UiPath.ProcessDiscovery.Queue.Settings
{
    public class QueueStage
    {
        public string? Name { get; set; }

        public QueueExecutor? Executor { get; set; }
    }
}
