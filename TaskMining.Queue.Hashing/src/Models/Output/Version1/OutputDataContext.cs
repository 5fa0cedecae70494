/*
 * A positioned text item that also carries a ContextId string.
 */
namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputDataContext : OutputDataPositionedItem
    {
        public string ContextId { get; set; }
    }
}
