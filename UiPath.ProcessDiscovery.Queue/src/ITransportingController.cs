/*
 * Lets a caller pause and restart transporting through two parameterless calls.
 */
namespace UiPath.ProcessDiscovery.Queue
{
    public interface ITransportingController
    {
        void Suspend();

        void Resume();
    }
}
