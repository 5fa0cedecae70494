/*
 * Tags a field with a file extension string; each KnownFiles member uses it to carry its
 * extension.
 */
using System;

namespace UiPath.ProcessDiscovery.Queue.Interfaces.Attributes
{
    [AttributeUsage(AttributeTargets.Field)]
    public class AssociatedExtensionAttribute : Attribute
    {
        public AssociatedExtensionAttribute(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; }
    }
}
