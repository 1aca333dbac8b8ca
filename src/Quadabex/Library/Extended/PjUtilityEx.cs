/*
 * Opens the .config file that belongs to an assembly and reads its appSettings into a dictionary.
 * Each by-name method resolves the assembly through Runtime.GetAssembly and forwards to its
 * Assembly overload. That overload opens the file with ConfigurationManager.OpenExeConfiguration
 * on the assembly's location. A null assembly gives a null configuration or an empty dictionary.
 * Results for the calling assembly are cached in static fields.
 */
namespace Quadabex.Library.Extended;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

#nullable enable

public partial class PjUtilityEx : PjUtility
{
    public static class AppSettingsConfig
    {
        /// <summary>
        /// Filled lazily by ConfigurationCaller and AppSettingsCallerAssembly with ??=. A null
        /// configuration is not kept, so the load is tried again on the next access.
        /// </summary>
        static Configuration? _configurationCaller;
        static Dictionary<string, string>? _appsettingsCallerAssembly;

        public static Configuration? LoadConfiguration( string name)
        {
            return LoadConfiguration(Runtime.GetAssembly(name));
        }

        public static Configuration? LoadConfiguration( Assembly? assembly)
        {
            if (assembly != null)
            {
                return ConfigurationManager.OpenExeConfiguration(assembly.Location);
            }

            return null;
        }

        public static Dictionary<string, string> ReadAppSettings( string assemblyName)
        {
            return ReadAppSettings(Runtime.GetAssembly(assemblyName));
        }

        public static Dictionary<string, string> ReadAppSettings( Assembly? assembly)
        {
            Dictionary<string, string> dataDict = [];
            var customAssemblyConfig = LoadConfiguration(assembly);
            // When no configuration is found, ?. skips the loop and the empty dictionary is
            // returned.
            customAssemblyConfig?.AppSettings.Settings.AllKeys.Iter(k =>
            {
                Runtime.Logger.Log($"Reading AppSettings from custom project level[{assembly.ManifestModule.Name}] : Key: {k}, Value: {customAssemblyConfig.AppSettings.Settings[k].Value}", null);
                dataDict.AddOrUpdate(k, customAssemblyConfig.AppSettings.Settings[k].Value);
            });
            return dataDict;
        }

        public static Configuration? ConfigurationCaller => _configurationCaller ??= LoadConfiguration(Runtime.CallingAssembly);
        
        /// <summary>
        /// Cached once and shared, so changes a caller makes to this dictionary are seen by later
        /// callers.
        /// </summary>
        public static Dictionary<string, string> AppSettingsCallerAssembly => _appsettingsCallerAssembly ??= ReadAppSettings(Runtime.CallingAssembly);

        public static Configuration? ConfigurationCustomAssemblyRaw( string name)
        {
            return ConfigurationCustomAssemblyRaw(Runtime.GetAssembly(name));
        }

        public static Configuration? ConfigurationCustomAssemblyRaw( Assembly? assembly)
        {
            if (assembly != null)
            {
                return ConfigurationManager.OpenExeConfiguration(assembly.Location);
            }

            return null;
        }

        /// <summary>
        /// Unlike ConfigurationCaller, this is not cached, and each access opens the configuration
        /// again.
        /// </summary>
        public static Configuration? CallingAssemblyConfiguration => ConfigurationCustomAssemblyRaw(Runtime.CallingAssembly);
    }
}
