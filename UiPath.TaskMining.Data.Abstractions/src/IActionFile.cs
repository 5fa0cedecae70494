/*
 * Read-only contract for an action file: where the file is and which action it holds.
 */
namespace UiPath.TaskMining.Data.Abstractions
{
    public interface IActionFile
    {
        string Path { get; }

        IActionIdentifier Id { get; }
    }
}
