/*
 * Assembly-level attribute that can be repeated, with each use declaring one processor: its id,
 * its implementing type, whether it runs in a sandbox, and the type that initializes that sandbox.
 * The constructor stores the values as given and does not check them.
 */
using System;

namespace UiPath.ProcessDiscovery.Queue.Interfaces.Attributes
{
    // read by position through Mono.Cecil (ProcessorResolver): keep the constructor's parameter order
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class ProcessorDefinitionAttribute : Attribute
    {
        public ProcessorDefinitionAttribute(string id, Type processorType, bool useSandbox, Type sandboxInitializerType)
        {
            Id = id;
            ProcessorType = processorType;
            UseSandbox = useSandbox;
            SandboxInitializerType = sandboxInitializerType;
        }

        public string Id { get; }

        public Type ProcessorType { get; }

        public bool UseSandbox { get; }

        public Type SandboxInitializerType { get; }
    }
}
