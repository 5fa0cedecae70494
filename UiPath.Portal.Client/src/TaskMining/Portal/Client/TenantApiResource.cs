/*
 * Holds no state and no members beyond a parameterless constructor.
 */
namespace TaskMining.Portal.Client
{
    public class TenantApiResource
    {
        public TenantApiResource()
        {
        }
    }
}
