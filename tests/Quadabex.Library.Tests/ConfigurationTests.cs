/*
 * Tests the configuration helpers on config files written by the tests themselves: the tests
 * assembly's own .config beside its DLL, a second one in a temp folder, and one beside the entry
 * assembly. WriteConfig gives each file the same names section, read through
 * NameValueSectionHandler, plus the appSettings passed in. The cases read settings by assembly, by
 * assembly name and from the calling process. They also check how LoadEnvironmentData layers the
 * own config, a folder config and environment variables into one dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Quadabex.Library.Extended;
using Xunit;

namespace Quadabex.Library.Tests
{
    public class ConfigurationTests : IDisposable
    {
        private const string TestsAssembly = "Quadabex.Library.Tests";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "qtest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// ConfigurationManager maps an assembly to this path; every test's constructor rewrites
        /// the file, and Dispose deletes it separately because it lies outside _folder.
        /// </summary>
        private readonly string _ownConfig = typeof(ConfigurationTests).Assembly.Location + ".config";

        public ConfigurationTests()
        {
            Directory.CreateDirectory(_folder);
            WriteConfig(_ownConfig, ("A", "own"), ("B", "own"));
        }

        public void Dispose()
        {
            File.Delete(_ownConfig);
            Directory.Delete(_folder, true);
        }

        private static void WriteConfig(string file, params (string Key, string Value)[] settings)
        {
            // Keys are written in the order given, which the tests rely on when they compare
            // AllKeys and the appSettings listing.
            File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><configSections>" +
                "<section name=\"names\" type=\"System.Configuration.NameValueSectionHandler, System\" /></configSections>" +
                "<names><add key=\"first\" value=\"1\" /><add key=\"second\" value=\"2\" /></names><appSettings>" +
                string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");
        }

        [Fact]
        public void SectionsAndAppSettingsOfAConfigFile()
        {
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = _ownConfig }, ConfigurationUserLevel.None);

            // The same section is read two ways: as a NameValueCollection looked up by key, and
            // through its declared handler, whose keys come back in file order.
            Assert.Equal("2", configuration.GetSectionAsNameValueCollection("names")["second"]);
            var handled = Assert.IsAssignableFrom<NameValueCollection>(configuration.GetSectionAsSectionHandler("names"));
            Assert.Equal(new[] { "first", "second" }, handled.AllKeys);
            Assert.Equal(new[] { "A=own", "B=own" }, configuration.AppSettings.Settings.ToEnumerable().Select(p => p.Key + "=" + p.Value));
        }

        [Fact]
        public void AppSettingsOfAnAssemblyByAssemblyAndByName()
        {
            var assembly = typeof(ConfigurationTests).Assembly;

            Assert.Equal("own", PjUtilityEx.AppSettingsConfig.ReadAppSettings(TestsAssembly)["A"]);
            Assert.Equal("own", PjUtilityEx.AppSettingsConfig.LoadConfiguration(assembly).AppSettings.Settings["B"].Value);
            Assert.Equal("own", PjUtilityEx.AppSettingsConfig.ConfigurationCustomAssemblyRaw(TestsAssembly).AppSettings.Settings["A"].Value);

            // An assembly name that cannot be resolved gives null from the two loaders and an
            // empty collection from ReadAppSettings; StringEx's assembly has no config written
            // here and also gives an empty one.
            Assert.Null(PjUtilityEx.AppSettingsConfig.LoadConfiguration("No.Such.Assembly"));
            Assert.Null(PjUtilityEx.AppSettingsConfig.ConfigurationCustomAssemblyRaw("No.Such.Assembly"));
            Assert.Empty(PjUtilityEx.AppSettingsConfig.ReadAppSettings("No.Such.Assembly"));
            Assert.Empty(PjUtilityEx.AppSettingsConfig.ReadAppSettings(typeof(StringEx).Assembly));
        }

        [Fact]
        public void TheCallerIsTheEntryAssembly()
        {
            // Under a test run the entry assembly is the runner's host, not this assembly, so a
            // config is written beside it and removed in finally.
            var entryConfig = Assembly.GetEntryAssembly().Location + ".config";
            WriteConfig(entryConfig, ("Caller", "entry"));
            try
            {
                Assert.Equal("entry", PjUtilityEx.AppSettingsConfig.AppSettingsCallerAssembly["Caller"]);
                Assert.Equal("entry", PjUtilityEx.AppSettingsConfig.ConfigurationCaller.AppSettings.Settings["Caller"].Value);
            }
            finally
            {
                File.Delete(entryConfig);
            }
        }

        [Fact]
        public void EnvironmentDataLayersOwnSettingsFolderConfigAndEnvironment()
        {
            // The folder config is named as the tests DLL's own config would be,
            // Quadabex.Library.Tests.dll.config.
            WriteConfig(Path.Combine(_folder, TestsAssembly + ".dll.config"), ("B", "folder"), ("QTEST_SETTING", "folder"));
            Environment.SetEnvironmentVariable("QTEST_SETTING", "environment");
            var data = new ConcurrentDictionary<string, string>();
            data["Z"] = "kept";

            var result = PjUtilityEx.EnvironmentConfigEx.LoadEnvironmentData(TestsAssembly, _folder, data);

            Assert.Same(data, result);
            // Each later layer wins. A comes from the own config only, B from the folder config
            // over the own one, and QTEST_SETTING from the environment over the folder. Z, already
            // in the dictionary, is kept.
            Assert.Equal(("own", "folder", "environment", "kept"), (data["A"], data["B"], data["QTEST_SETTING"], data["Z"]));
            // Environment variables are copied in even when no config names them, as PATH shows.
            Assert.Equal(Environment.GetEnvironmentVariable("PATH"), data["PATH"]);

            // The plain PjUtility version takes environment variables but not the assembly's
            // appSettings, so A is absent.
            var plain = PjUtility.EnvironmentConfig.LoadEnvironmentData(typeof(ConfigurationTests).Assembly);
            Assert.False(plain.ContainsKey("A"));
            Assert.Equal("environment", plain["QTEST_SETTING"]);
        }
    }
}
