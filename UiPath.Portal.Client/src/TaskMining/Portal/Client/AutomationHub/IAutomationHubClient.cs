/*
 * Declares the contract for an Automation Hub client with two resources: one that lists and
 * uploads documents for a process id, and one that reads the questionnaire schema, ideas and
 * hierarchy and submits ideas. Every call returns a task.
 */
using System.Threading.Tasks;
using TaskMining.Portal.Client.AutomationHub.Models;
using TaskMining.Portal.Client.AutomationHub.Models.Documents;
using TaskMining.Portal.Client.AutomationHub.Models.Payloads;
using TaskMining.Portal.Client.AutomationHub.Models.Responses;

namespace TaskMining.Portal.Client.AutomationHub
{
    public interface IAhDocumentsApiResource
    {
        Task<AhDocuments> GetDocuments(string processId);
        Task<AhUploadDocumentsResponse> UploadDocument(string processId, AhDocumentPayload document);
    }

    public interface IAutomationHubApiResource
    {
        Task<object> GetQuestionnaireSchema();
        Task<AhIdea> GetIdea(string ideaId);
        /// <summary>
        /// The idea goes in as an already serialized JSON string, while the result comes back typed
        /// as AhIdea.
        /// </summary>
        Task<AhIdea> SubmitIdea(string ideaJson);
        Task<AhHierarchy> GetHierarchy();
    }

    public interface IAutomationHubClient
    {
        IAutomationHubApiResource AutomationHub { get; }
        IAhDocumentsApiResource Documents { get; }
    }
}
