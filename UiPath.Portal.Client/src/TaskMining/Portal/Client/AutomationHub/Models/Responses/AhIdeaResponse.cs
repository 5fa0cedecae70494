/*
 * Envelope shared by GetIdea and SubmitIdea, carrying an AhIdea as data.
 */
namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhIdeaResponse
        : AhResponse<AhIdea>
    {
    }
}
