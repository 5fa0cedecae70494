/*
 * Label text item that adds nothing to its positioned-item base.
 */
namespace TaskMining.Queue.Hashing.Models.Output.Version1
{
    public class OutputDataLabel : OutputDataPositionedItem
    {
    }
}
