/*
 * Contract for a source of action files: testing a path, listing files for it as a string-keyed
 * dictionary, and loading one file.
 */
using System.Collections.Generic;

namespace UiPath.TaskMining.Data.Abstractions
{
    public interface IActionsSource
    {
        bool Test(string path);

        Dictionary<string, ActionFile> EnumerateFiles(string path);

        IActionFile LoadActionFile(string path);
    }
}
