/*
 * Immutable pairing of a file path with the identifier of the action that file holds.
 */
namespace UiPath.TaskMining.Data.Abstractions
{
    public class ActionFile : IActionFile
    {
        public ActionFile(string path, IActionIdentifier id)
        {
            Path = path;
            Id = id;
        }

        public string Path { get; }
        public IActionIdentifier Id { get; }
    }
}
