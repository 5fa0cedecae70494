/*
 * Wraps questionnaire schema content as an untyped object.
 */
namespace TaskMining.Portal.Client.AutomationHub.Models
{
    public class AhQuestionnaireSchema
    {
        public object Data { get; set; }
    }
}
