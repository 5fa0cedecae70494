/*
 * Abstract generic base for a storage reference typed by TModel.
 */
namespace UiPath.ProcessDiscovery.Queue.Storage
{
    public abstract class QueueStorageEntityRef<TModel>
    {
        /// <summary>
        /// Protected, so only subclasses can create one.
        /// </summary>
        protected QueueStorageEntityRef()
        { }
    }
}
