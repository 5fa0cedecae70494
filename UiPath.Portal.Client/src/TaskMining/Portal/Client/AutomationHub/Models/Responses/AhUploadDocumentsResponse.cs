/*
 * Envelope returned by UploadDocument, holding an AhDocument as its data.
 */
using TaskMining.Portal.Client.AutomationHub.Models.Documents;

namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhUploadDocumentsResponse : AhResponse<AhDocument>
    {
    }
}
