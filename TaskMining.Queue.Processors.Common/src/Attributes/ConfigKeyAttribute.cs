using System;

namespace TaskMining.Queue.Processors.Common.Attributes
{
    /// <summary>The configuration key a <see cref="UiPath.ProcessDiscovery.Queue.Processors.Common.ProcessorConfiguration"/> property is read from, instead of its name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigKeyAttribute : Attribute
    {
        public ConfigKeyAttribute(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }
}
