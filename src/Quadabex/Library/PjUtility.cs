using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quadabex.Library
{
    /// <summary>
    /// Logging, the running assemblies and the environment's settings.
    /// </summary>
    public class PjUtility
    {
        public static void Log(string message)
        {
            Runtime.Logger.Log(message);
        }

        public static class Runtime
        {
            /// <summary>
            /// The entry assembly of the process.
            /// </summary>
            public static Assembly CallingAssembly => Assembly.GetEntryAssembly();

            public static string CallingAssemblyFullPath => CallingAssembly?.Location;

            /// <summary>
            /// The loaded assembly of that simple name, else the one that can be loaded by it, else
            /// null.
            /// </summary>
            public static Assembly GetAssembly(string name)
            {
                var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name.EqualsIgnoreCase(name));
                if (loaded != null) return loaded;
                try
                {
                    return Assembly.Load(new AssemblyName(name));
                }
                catch (Exception)
                {
                    return null;
                }
            }

            /// <summary>
            /// Writes to the trace listeners.
            /// </summary>
            public static class Logger
            {
                public static void Log(string message, Exception exception = null)
                {
                    Trace.WriteLine(exception == null ? message : message + Environment.NewLine + exception);
                }
            }
        }

        public class EnvironmentConfig
        {
            /// <summary>
            /// Fills dataDict with the appSettings of the assembly's .config file in
            /// callerAssemblyFolder, when a folder is given, then with the process's environment
            /// variables; a later value replaces an earlier one.
            /// </summary>
            public static ConcurrentDictionary<string, string> LoadEnvironmentData(Assembly assembly, string callerAssemblyFolder = "", ConcurrentDictionary<string, string> dataDict = null)
            {
                dataDict ??= new ConcurrentDictionary<string, string>();
                if (callerAssemblyFolder.HasValue() && assembly != null)
                {
                    var configFile = Path.Combine(callerAssemblyFolder, Path.GetFileName(assembly.Location) + ".config");
                    if (File.Exists(configFile))
                    {
                        var configuration = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFile }, ConfigurationUserLevel.None);
                        configuration.AppSettings.Settings.ToEnumerable().Iter(s => dataDict.AddOrUpdate(s.Key, s.Value));
                    }
                }

                foreach (DictionaryEntry variable in Environment.GetEnvironmentVariables())
                {
                    dataDict.AddOrUpdate((string)variable.Key, (string)variable.Value);
                }
                return dataDict;
            }
        }
    }
}
