/*
 * Builds a concurrent dictionary of environment settings. The appSettings from the given
 * assembly's own config file go in first. The same dictionary is then handed to the base
 * EnvironmentConfig.LoadEnvironmentData for further loading. The calling assembly's configuration
 * is opened once and kept in a static field.
 */
namespace Quadabex.Library.Extended;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

#nullable enable

public partial class PjUtilityEx
{
    public class EnvironmentConfigEx : EnvironmentConfig
    {
        static Configuration? _configurationCallerRaw;

        /// <summary>
        /// Opened on first access from the calling assembly's path, then reused by every caller.
        /// </summary>
        public static Configuration ConfigurationCallerRaw => _configurationCallerRaw ??= 
            ConfigurationManager.OpenExeConfiguration(Runtime.CallingAssemblyFullPath);

        public static ConcurrentDictionary<string, string> LoadEnvironmentData( string assemblyName, string callerAssemblyFolder = "", ConcurrentDictionary<string, string>? dataDict = null)
        {
            return LoadEnvironmentData(Runtime.GetAssembly(assemblyName), callerAssemblyFolder, dataDict);
        }

        /// <summary>
        /// Hides the base method with new, and the string overload resolves the assembly by name
        /// and comes here. For a null assembly no configuration is opened and no settings are
        /// added, so the base loader gets the dictionary as passed in or newly created.
        /// </summary>
        public static new ConcurrentDictionary<string, string> LoadEnvironmentData( Assembly? assembly, string callerAssemblyFolder = "", ConcurrentDictionary<string, string>? dataDict = null)
        {
            dataDict ??= new ConcurrentDictionary<string, string>();
            var assemblyConfiguration = AppSettingsConfig.ConfigurationCustomAssemblyRaw(assembly);
            var kvPairs = assemblyConfiguration?.AppSettings.Settings.ToEnumerable() ?? Enumerable.Empty<KeyValuePair<string, string>>();
            // Settings are written from parallel workers, so the log order varies. ForEach returns
            // only after every setting is written, so the base call sees all of them.
            Parallel.ForEach(kvPairs, appSetting =>
            {
                Log($"Reading AppSettings from custom project level[{assembly.ManifestModule.Name}] : Key: {appSetting.Key}, Value: {appSetting.Value}");
                dataDict.AddOrUpdate(appSetting.Key, appSetting.Value);
            });

            return EnvironmentConfig.LoadEnvironmentData( assembly, callerAssemblyFolder, dataDict);
        }
    }
}
