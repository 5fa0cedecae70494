/*
 * Envelope whose data stays an untyped object for the questionnaire schema.
 */
namespace TaskMining.Portal.Client.AutomationHub.Models.Responses
{
    public class AhQuestionnaireSchemaResponse
        : AhResponse<object>
    {
    }
}
