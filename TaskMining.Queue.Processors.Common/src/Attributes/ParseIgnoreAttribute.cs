using System;

namespace TaskMining.Queue.Processors.Common.Attributes
{
    /// <summary>A configuration property the loader leaves alone (set by the configuration itself).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ParseIgnoreAttribute : Attribute
    {
    }
}
