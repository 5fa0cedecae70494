/*
 * Contract for an action key, with a method that turns the key into a single string.
 */
using System;

namespace UiPath.TaskMining.Data.Abstractions
{
    public interface IActionIdentifier
    {
        DateTime Date { get; }

        string UserId { get; }

        string ActionIndexString { get; }

        string ToStringRepresentation();
    }
}
