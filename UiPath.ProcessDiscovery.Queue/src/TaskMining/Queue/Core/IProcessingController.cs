/*
 * Lets a caller pause and restart processing through two parameterless calls.
 */
namespace TaskMining.Queue.Core
{
    public interface IProcessingController
    {
        void Suspend();

        void Resume();
    }
}
