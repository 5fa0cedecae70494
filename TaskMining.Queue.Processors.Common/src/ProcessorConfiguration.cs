using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using TaskMining.Common;
using TaskMining.Queue.Processors.Common.Attributes;

namespace UiPath.ProcessDiscovery.Queue.Processors.Common
{
    /// <summary>
    /// A processor's settings, loaded from the stage's properties: each public settable property not marked
    /// <see cref="ParseIgnoreAttribute"/> is read from the key <see cref="ConfigKeyAttribute.Key"/> or its own name,
    /// ignoring case; an absent key leaves the <see cref="DefaultValueAttribute"/> value, else the initial value.
    /// </summary>
    public abstract class ProcessorConfiguration
    {
        /// <summary>
        /// Keys are lowercased into a new dictionary, and null configs count as empty. If two keys
        /// differ only in case, the one enumerated last wins. Only writable properties that are not
        /// indexers are set. Any exception from conversion or from DoPostLoad becomes a failure
        /// that names the configuration type and the exception message. Properties set before the
        /// exception keep their new values.
        /// </summary>
        public Result Load(IReadOnlyDictionary<string, string> configs)
        {
            return Result.Try(() =>
            {
                var lowered = new Dictionary<string, string>();
                foreach (var config in configs ?? new Dictionary<string, string>())
                {
                    lowered[config.Key.ToLowerInvariant()] = config.Value;
                }

                var properties = GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                    .Where(x => x.CanWrite && x.GetIndexParameters().Length == 0)
                    .Where(x => x.GetCustomAttribute<ParseIgnoreAttribute>() == null);
                foreach (var property in properties)
                {
                    var key = (property.GetCustomAttribute<ConfigKeyAttribute>()?.Key ?? property.Name).ToLowerInvariant();
                    if (lowered.TryGetValue(key, out var value))
                    {
                        // A value that is already of the property's type is set as is; otherwise
                        // it is converted from text.
                        property.SetValue(this, ConvertValue(value, property.PropertyType));
                    }
                    else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                    {
                        property.SetValue(this, ConvertValue(defaultValue.Value, property.PropertyType));
                    }
                }

                // Subclasses receive the dictionary with lowercased keys, so any lookup they do in
                // it must use lowercase keys.
                return DoPostLoad(lowered);
            }, ex => $"Failed to load the configuration '{GetType().FullName}': {ex.Message}");
        }

        protected virtual Result DoPostLoad(IReadOnlyDictionary<string, string> configs) => Result.Success();

        /// <summary>
        /// An enum is parsed by name ignoring case, so "auto1" matches Auto1. Other types convert
        /// with the invariant culture, so "1.5" becomes 1.5 whatever the machine's culture is.
        /// </summary>
        private static object ConvertValue(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return type.IsEnum
                ? Enum.Parse(type, text, true)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>The configuration of a processor with no settings.</summary>
        public sealed class Empty : ProcessorConfiguration
        {
        }
    }
}
