/*
 * Defines three task kinds, All, Controls and Ocr, implicitly numbered 0, 1 and 2.
 */
namespace TaskMining.Queue.Ocr.Engine.UiPath
{
    public enum TaskType
    {
        All,
        Controls,
        Ocr
    }
}
