/*
 * Exercises ProcessorConfiguration.Load through a sample subclass with one property of each kind:
 * a renamed key, an int, a double, a bool, an enum, a default, an initialized value and an ignored
 * one. Load fills the properties from the dictionary and hands the configs to DoPostLoad. The copy
 * DoPostLoad keeps shows which keys it received.
 */
using System.Collections.Generic;
using System.ComponentModel;
using TaskMining.Common;
using TaskMining.Queue.Processors.Common.Attributes;
using UiPath.ProcessDiscovery.Queue.Interfaces.Enums;
using UiPath.ProcessDiscovery.Queue.Processors.Common;
using Xunit;

namespace Processors.Tests
{
    public class ProcessorConfigurationTests
    {
        [Fact]
        public void Load_ReadsKeysIgnoringCase_HonoursConfigKeyParseIgnoreAndDefaultValue()
        {
            var configuration = new SampleConfiguration();

            var result = configuration.Load(new Dictionary<string, string>
            {
                ["SAMPLEKEY"] = "keyed", ["count"] = "3", ["Rate"] = "0.5", ["enabled"] = "true",
                ["file"] = "uipathocr", ["Ignored"] = "x", ["Extra"] = "y",
            });

            Assert.True(result.IsSuccess);
            // SAMPLEKEY reaches Keyed through its ConfigKey name, and the other keys match
            // property names in any case.
            Assert.Equal("keyed", configuration.Keyed);
            Assert.Equal(3, configuration.Count);
            Assert.Equal(0.5, configuration.Rate);
            Assert.True(configuration.Enabled);
            // The value uipathocr turns into KnownFiles.UiPathOcr.
            Assert.Equal(KnownFiles.UiPathOcr, configuration.File);
            // ParseIgnore leaves the property untouched even though the dictionary has an Ignored
            // key. Mode, given no key, takes its DefaultValue, while Kept, which has neither a key
            // nor a default, keeps its initializer.
            Assert.Null(configuration.Ignored);
            Assert.Equal("fallback", configuration.Mode);
            Assert.Equal("initial", configuration.Kept);
            // DoPostLoad receives every key with its name lowercased, including Extra, which
            // matches no property.
            Assert.Equal("y", configuration.PostLoaded["extra"]);
            Assert.Equal("keyed", configuration.PostLoaded["samplekey"]);
        }

        [Fact]
        public void Load_GivenValueOverridesDefault_BadValueFails()
        {
            var configuration = new SampleConfiguration();
            Assert.True(configuration.Load(new Dictionary<string, string> { ["mode"] = "given" }).IsSuccess);
            Assert.Equal("given", configuration.Mode);

            // A value that can't be parsed into the property's type makes the whole Load fail.
            Assert.True(new SampleConfiguration().Load(new Dictionary<string, string> { ["count"] = "many" }).IsFailure);
        }

        private class SampleConfiguration : ProcessorConfiguration
        {
            [ConfigKey("sampleKey")]
            public string Keyed { get; set; }

            public int Count { get; set; }

            public double Rate { get; set; }

            public bool Enabled { get; set; }

            public KnownFiles File { get; set; }

            [DefaultValue("fallback")]
            public string Mode { get; set; }

            public string Kept { get; set; } = "initial";

            [ParseIgnore]
            public string Ignored { get; set; }

            /// <summary>
            /// Set only by DoPostLoad, so the tests can see the dictionary it was given.
            /// </summary>
            public IReadOnlyDictionary<string, string> PostLoaded { get; private set; }

            protected override Result DoPostLoad(IReadOnlyDictionary<string, string> configs)
            {
                PostLoaded = configs;
                return Result.Success();
            }
        }
    }
}
