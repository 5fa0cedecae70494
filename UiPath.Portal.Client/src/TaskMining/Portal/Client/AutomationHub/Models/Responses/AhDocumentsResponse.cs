/*
 * Envelope for the documents listing, whose data holds one AhDocuments page.
 */
using TaskMining.Portal.Client.AutomationHub.Models.Documents;

namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhDocumentsResponse : AhResponse<AhDocuments>
    {
    }
}
