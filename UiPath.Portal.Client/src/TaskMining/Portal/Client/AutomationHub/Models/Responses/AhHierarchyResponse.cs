/*
 * Envelope for GetHierarchy, carrying an AhHierarchy as its data.
 */
namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhHierarchyResponse
        : AhResponse<AhHierarchy>
    {
    }
}
