/*
 * Class-only attribute that attaches a name string; derived classes do not inherit it, because
 * Inherited is false.
 */
using System;

namespace UiPath.ProcessDiscovery.Queue.Interfaces.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ProcessorNameAttribute : Attribute
    {
        public ProcessorNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
