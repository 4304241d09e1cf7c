/*
 * Reads the sample configuration through ConfigurationHelper: global keys, MASTER's local keys,
 * thread-pool sizes with a named fallback pool, and per-locale language values. Each test calls
 * SampleConfig.Use first so it reads a fresh copy, and the ConfigPath collection keeps other tests
 * that change the path from running alongside.
 */
using System;
using System.Collections.Generic;
using JalriNia.Settings;
using Xunit;

namespace JalriNia.Tests
{
    [Collection("ConfigPath")]
    public class SettingsTests
    {
        [Fact]
        public void ReadsGlobalAndMasterFilesFromConfigPath()
        {
            SampleConfig.Use();

            Assert.Equal("MSSQL", ConfigurationHelper.GetGlobalValue("DRAROVIODbType"));
            // The key is present but empty, so its value "" comes back rather than the default
            // "ALL".
            Assert.Equal("", ConfigurationHelper.GetGlobalValue("JALVOROTenancies", "ALL"));
            Assert.Equal("2010", ConfigurationHelper.GetLocalValue("MASTER", "OfficeSaveVersion"));
            Assert.Equal("21", ConfigurationHelper.GetGlobalValue("OutputRetentionDays", "21"));
            Assert.Null(ConfigurationHelper.GetLocalValue("MASTER", "DirectSavePath"));

            // Converter has no pool of its own and falls back to Renderer.
            Dictionary<ThreadPoolPriorityEnum, int> pools = ConfigurationHelper.GetThreadPoolPriority("MASTER", "Converter", "Renderer");
            // A pool map holds one entry per priority level, five in all.
            Assert.Equal(5, pools.Count);
            Assert.Equal(1, pools[ThreadPoolPriorityEnum.Bottom]);
            Assert.Equal(0, pools[ThreadPoolPriorityEnum.Top]);

            Assert.Equal(",", ConfigurationHelper.GetLanguageValue("fr-FR", "dec"));
            Assert.Equal(" ", ConfigurationHelper.GetLanguageValue("fr-FR", "thou"));
            // A locale not listed takes the "#" entry.
            Assert.Equal("[$-409]", ConfigurationHelper.GetLanguageValue("de-DE", "dt"));
        }

        [Fact]
        public void MissingThreadPoolWithoutFallbackThrows()
        {
            SampleConfig.Use();
            // With no Converter pool and a null fallback the helper throws, and Assert.Throws
            // requires exactly System.Exception.
            Assert.Throws<Exception>(() => ConfigurationHelper.GetThreadPoolPriority("MASTER", "Converter", null));
        }
    }
}
