/*
 * Keeps typed settings sections in an appSettings.json file in the queue's working directory and
 * hands them out as interface proxies. Initialize creates the file if it is absent and loads it
 * into _sections, a map from section type to property values. It has to run first, or every
 * section starts from defaults. GetSection builds a SectionProxy that copies one section's values
 * and serves property gets and sets from that copy. On Store, the proxy sends its values back
 * through SetSection, which rewrites the whole file and only then replaces _sections. A
 * reader-writer lock guards the file reads and writes.
 */
using System.Reflection;
using System.IO;
using System.IO.Abstractions;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TaskMining.Common.Extensions;
using TaskMining.Common;
using TaskMining.Queue.Core;
using UiPath.ProcessDiscovery.Queue.Extensions;
using UiPath.ProcessDiscovery.Queue.Settings;

namespace TaskMining.Queue.App
{
    public class AppSettingsService: IAppSettingsService
    {
        /// <summary>
        /// Held for reading in ReadSettingsFile and for writing in WriteSettingsFile, so those two
        /// never run over each other.
        /// </summary>
        private readonly ReaderWriterLockSlim _fileReadingWritingLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Caches each section type's resolved properties so reflection runs once per type;
        /// GetOrAdd lets concurrent lookups share the cache.
        /// </summary>
        private readonly ConcurrentDictionary<Type, IReadOnlyCollection<PropertyInfo>> _sectionsPropertiesRegistry 
            = new ConcurrentDictionary<Type, IReadOnlyCollection<PropertyInfo>>();
        /// <summary>
        /// The last loaded or successfully stored values, keyed by section type and then by
        /// property. LoadSections and SetSection replace it as a whole rather than editing it in
        /// place; GetSection(Type) adds defaults for types not yet present.
        /// </summary>
        private Dictionary<Type, Dictionary<PropertyInfo, object>> _sections 
            = new Dictionary<Type, Dictionary<PropertyInfo, object>>();

        private readonly ILogger<AppSettingsService> _logger;
        private readonly IFileInfo _settingsFile;
        private readonly JsonSerializerSettings _jsonSettings;


        public AppSettingsService(IQueueSettings settings, ILogger<AppSettingsService> logger)
        {
            _logger = logger;

            _settingsFile = settings.GetWorkingDirectory().GetFile("appSettings.json");

            // The same default settings are used for writing and reading, so both sides agree on
            // the format.
            _jsonSettings = new JsonSerializerSettings();
        }

        /// <summary>
        /// Stops at the first failure: if the file can't be created, loading is skipped and that
        /// failure is returned.
        /// </summary>
        public Result Initialize()
        {
            return Result
                .Success()
                .Then(EnsureSettingsFileExists)
                .Then(LoadSections);
        }

        /// <summary>
        /// Replaces _sections only when reading, parsing and conversion all succeed; on a failure
        /// the previous in-memory sections stay.
        /// </summary>
        private Result LoadSections()
        {
            return Result
                .Success()
                .Then(ReadSettingsFile)
                .Then(ParseSectionsRaw)
                .Then(ReverseSectionsRaw)
                .IfSuccess(sections => _sections = sections);
        }

        /// <summary>
        /// Flattens property keys to names and wraps each value with the property's declared type,
        /// e.g. an int property Timeout = 30 becomes "Timeout" with (Int32, 30), so PropertyValue
        /// can rebuild the typed value when it is read back. The result overwrites the whole file.
        /// </summary>
        private Result StoreSections(Dictionary<Type, Dictionary<PropertyInfo, object>> sections)
        {
            return Result
                .Success()
                .Then(() => 
                    {
                        var forJson = new Dictionary<Type, Dictionary<string, PropertyValue>>();

                        foreach(var (sectionType, sectionData) in sections)
                        {
                            var forSectionJson = new Dictionary<string, PropertyValue>();
                            foreach(var (sectionProperty, propertyValue) in sectionData)
                            {
                                forSectionJson.Add(sectionProperty.Name, new PropertyValue(sectionProperty.PropertyType, propertyValue));
                            }
                            forJson.Add(sectionType, forSectionJson);
                        }

                        return Result.Success(forJson);
                    }
                )
                .Then(sectionsRaw => SerializeJson(sectionsRaw))
                .Then(json => WriteSettingsFile(json));
        }

        private Result EnsureSettingsFileExists()
        {
            // FileInfo caches Exists, so Refresh is needed to see a file created or deleted since
            // the object was made.
            _settingsFile.Refresh();
            if(!_settingsFile.Exists)
            {
                // Creates an empty file and disposes the returned stream at once to release the
                // handle.
                return Result.Try(() => _settingsFile.Create().Dispose(), $"Failed to create settings file '{_settingsFile.FullName}'");
            }

            return Result.Success();
        }

        public TSettingsSection GetSection<TSettingsSection>()
            where TSettingsSection: ISettingsSection
        {
            // DispatchProxy.Create returns an object deriving from SectionProxy that implements
            // the section interface. Its fields are set and Restore fills its copy of the values
            // before it is returned, so getters work at once. Each call yields a separate proxy
            // with its own copy, so sets on one are invisible to another until stored and
            // restored.
            var section = DispatchProxy.Create<TSettingsSection, SectionProxy>();
            if(section is SectionProxy sectionProxy)
            {
                sectionProxy.Owner = this;
                sectionProxy.SectionType = typeof(TSettingsSection);
                sectionProxy.Restore();
            }

            return section;
        }

        private IReadOnlyCollection<PropertyInfo> ResolveSectionProperties(Type sectionType)
            => _sectionsPropertiesRegistry.GetOrAdd(sectionType, ResolveSectionPropertiesInternal);

        /// <summary>
        /// DeclaredOnly: only public instance properties declared directly on the section type are
        /// read and persisted; properties inherited from a base type are left out.
        /// </summary>
        private IReadOnlyCollection<PropertyInfo> ResolveSectionPropertiesInternal(Type sectionType)
            => sectionType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);


        /// <summary>
        /// For a type never loaded or stored, this fills in defaults and adds them to _sections in
        /// memory only; the file is untouched until a Store.
        /// </summary>
        private Dictionary<PropertyInfo, object> GetSection(Type sectionType)
        {
            if(!_sections.TryGetValue(sectionType, out var section))
            {
                section = new Dictionary<PropertyInfo, object>();
                InitSection(section, sectionType);
                _sections.Add(sectionType, section);
            }
            return section;
        }

        private Result SetSection(Type sectionType, Dictionary<PropertyInfo, object> section)
        {
            return Result
                .Success()
                .Then(() => 
                    {
                        // Copies both levels of the dictionary so the live _sections stays
                        // unchanged if storing fails.
                        var sections = _sections.ToDictionary(x => x.Key, x => x.Value.ToDictionary(y => y.Key, y => y.Value));
                        sections[sectionType] = section;
                        return Result.Success(sections);
                    }
                )
                .Then(sections => StoreSections(sections).IfSuccess(() => _sections = sections));
        }

        private void InitSection(Dictionary<PropertyInfo, object> section, Type sectionType)
        {
            foreach (var sectionProperty in ResolveSectionProperties(sectionType))
            {
                section[sectionProperty] = ResolveDefaultPropertyValue(sectionProperty);
            }
        }

        /// <summary>
        /// Uses a [DefaultValue] only if it is non-null and an instance of the property type; e.g.
        /// [DefaultValue(5L)] on an int property fails that check. After that, value types get
        /// their zero value (int 0, bool false) and reference types get null.
        /// </summary>
        private static object ResolveDefaultPropertyValue(PropertyInfo property)
        {
            var defaultValueAttribute = property.GetCustomAttribute<DefaultValueAttribute>();
            if(defaultValueAttribute is DefaultValueAttribute {Value: { } defaultValue} && 
                property.PropertyType.IsInstanceOfType(defaultValue))
            {
                return defaultValue;
            }

            if(!property.PropertyType.IsClass)
            {
                return Activator.CreateInstance(property.PropertyType);
            }

            return null;
        }

        private Result<string> ReadSettingsFile()
        {
            return Result.Try(
                () =>
                {
                    try
                    {
                        _fileReadingWritingLock.EnterReadLock();
                        using var settingsFileStream = _settingsFile.OpenRead();
                        using var reader = new StreamReader(settingsFileStream);
                        return reader.ReadToEnd();
                    }
                    finally
                    {
                        _fileReadingWritingLock.ExitReadLock();
                    }
                },
                $"Failed to read settings file '{_settingsFile.FullName}' contents"
            );
        }

        private Result<string> SerializeJson<T>(T data)
        {
            var result = JsonConvert.SerializeObject(data, Formatting.Indented, _jsonSettings);
            return Result.Success(result);
        }

        private Result<Dictionary<Type, Dictionary<string, PropertyValue>>> DeserializeJson(string json)
        {
            // A null result from the deserializer, as for the empty file made at creation, becomes
            // an empty map, so loading still succeeds with no sections.
            return Result
                .Try(
                    () => JsonConvert.DeserializeObject<Dictionary<Type, Dictionary<string, PropertyValue>>>(json, _jsonSettings) 
                        ?? new Dictionary<Type, Dictionary<string, PropertyValue>>(), 
                    $"Failed to parse settings file '{_settingsFile.FullName}' contents"
                );
        }

        private Result WriteSettingsFile(string json)
        {
            return Result.Try(
                () =>
                {
                    try
                    {
                        _fileReadingWritingLock.EnterWriteLock();
                        // Create overwrites an existing file, so each write replaces the full
                        // contents.
                        using var settingsFileStream = _settingsFile.Create();
                        using var writer = new StreamWriter(settingsFileStream);
                        writer.Write(json);
                    }
                    finally
                    {
                        _fileReadingWritingLock.ExitWriteLock();
                    }
                },
                $"Failed to write settings file '{_settingsFile.FullName}' contents"
            );
        }

        private Result<Dictionary<Type, Dictionary<string, PropertyValue>>> ParseSectionsRaw(string json)
        {
            return DeserializeJson(json);
        }

        /// <summary>
        /// Carries a value together with its declared type. The deserialization constructor reads
        /// Type first and passes it to GetValue, so Value is read back as that type.
        /// </summary>
        [Serializable]
        private class PropertyValue : ISerializable
        {
            public readonly Type Type;
            public readonly object Value;

            public PropertyValue(Type type, object value)
            {
                Type = type;
                Value = value;
            }

            private PropertyValue(SerializationInfo info, StreamingContext context)
            {
                Type = (Type)info.GetValue("Type", typeof(Type));
                Value = info.GetValue("Value", Type);
            }

            public void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("Type", Type);
                info.AddValue("Value", Value);
            }
        }

        /// <summary>
        /// Rebuilds each stored section against the type's current properties. A stored value is
        /// kept only if it is present, non-null and an instance of the property type; otherwise the
        /// default applies, and any exception during that check also falls back to the default.
        /// Names in the file that the type no longer declares are dropped; e.g. a stored Timeout of
        /// "abc" for an int property yields its [DefaultValue] or 0.
        /// </summary>
        private Result<Dictionary<Type, Dictionary<PropertyInfo, object>>> ReverseSectionsRaw(Dictionary<Type, Dictionary<string, PropertyValue>> sectionsRaw)
        {
            var sections = new Dictionary<Type, Dictionary<PropertyInfo, object>>();

            foreach(var (sectionType, sectionProperties) in sectionsRaw)
            {
                var sectionPropertyInfos = ResolveSectionProperties(sectionType);

                var section = new Dictionary<PropertyInfo, object>();

                foreach(var sectionProperty in sectionPropertyInfos)
                {
                    try
                    {
                        if(sectionProperties.TryGetValue(sectionProperty.Name, out var propertyValue) &&
                            propertyValue.Value != null &&
                            sectionProperty.PropertyType.IsInstanceOfType(propertyValue.Value))
                        {
                            section.Add(sectionProperty, propertyValue.Value);
                            continue;
                        }
                    }
                    catch
                    {
                    }
                    section.Add(sectionProperty, ResolveDefaultPropertyValue(sectionProperty));
                }

                sections.Add(sectionType, section);
            }

            return Result.Success(sections);
        }

        public class SectionProxy : DispatchProxy
        {
            /// <summary>
            /// Both are set by GetSection before any call; Store, Reset and Restore depend on them.
            /// </summary>
            public AppSettingsService Owner;
            public Type SectionType;
            
            /// <summary>
            /// Maps property name to value for this proxy only; Restore or Reset fill it, and the
            /// property accessors read and write it.
            /// </summary>
            private Dictionary<string, object> _sectionProperties;
            
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                // Property accessors are special-name methods, and the name after the
                // four-character prefix is the property, e.g. set_Timeout writes key "Timeout".
                // Sets change only this map; nothing is saved until Store.
                if(targetMethod.IsSpecialName)
                {
                    if (targetMethod.Name.StartsWith("get_"))
                    {
                        string propertyName = targetMethod.Name[4..];
                        return _sectionProperties[propertyName];
                    }
                    else if (targetMethod.Name.StartsWith("set_"))
                    {
                        string propertyName = targetMethod.Name[4..];
                        var propertyValue = args[0];
                        _sectionProperties[propertyName] = propertyValue;
                        return null;
                    }
                    else
                    {
                        throw new InvalidOperationException($"Failed to call method '{targetMethod}', just a properties get/set methods allowed");
                    }
                }
                else
                {
                    // Other calls are matched against ISettingsSection's Reset, Restore and Store
                    // by MethodInfo equality.
                    if (targetMethod == SettingsSectionResetMethod)
                    {
                        Reset();
                        return null;
                    }
                    else if (targetMethod == SettingsSectionRestoreMethod)
                    {
                        Restore();
                        return null;
                    }
                    else if (targetMethod == SettingsSectionStoreMethod)
                    {
                        return Store();
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unknown method '{targetMethod}' call, just a properties get/set and {nameof(ISettingsSection)} type methods allowed");
                    }
                }
            }

            /// <summary>
            /// Reads a value for every resolved property by name, so the map must hold all of them;
            /// Restore and Reset both fill every property.
            /// </summary>
            private Result Store()
            {
                var section = new Dictionary<PropertyInfo, object>();
                foreach(var sectionProperty in Owner.ResolveSectionProperties(SectionType))
                {
                    section.Add(sectionProperty, _sectionProperties[sectionProperty.Name]);
                }

                return Owner.SetSection(SectionType, section);
            }

            /// <summary>
            /// Replaces only the local copy with defaults; stored values and _sections stay
            /// unchanged until Store.
            /// </summary>
            private void Reset()
            {
                var section = new Dictionary<PropertyInfo, object>();
                Owner.InitSection(section, SectionType);

                _sectionProperties = section.ToDictionary(x => x.Key.Name, x => x.Value);
            }

            /// <summary>
            /// Re-reads the in-memory _sections, not the file, discarding any unsaved sets.
            /// </summary>
            public void Restore()
            {
                var section = Owner.GetSection(SectionType);
                _sectionProperties = section.ToDictionary(x => x.Key.Name, x => x.Value);
            }

            /// <summary>
            /// Looked up once so Invoke can compare the called method against them directly.
            /// </summary>
            private static readonly MethodInfo SettingsSectionResetMethod = typeof(ISettingsSection).GetMethod(nameof(ISettingsSection.Reset));
            private static readonly MethodInfo SettingsSectionRestoreMethod = typeof(ISettingsSection).GetMethod(nameof(ISettingsSection.Restore));
            private static readonly MethodInfo SettingsSectionStoreMethod = typeof(ISettingsSection).GetMethod(nameof(ISettingsSection.Store));
        }
    }
}
