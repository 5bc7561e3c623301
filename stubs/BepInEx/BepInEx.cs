// Stand-in for BepInEx 5, the mod loader inside Valheim, which no registry serves here.
// It holds only the members CLLCCompatibility calls; the host's part sets Paths.
using System;
using System.IO;
using System.Reflection;

namespace BepInEx
{
    public static class Paths
    {
        public static string ManagedPath { get; set; }

        public static string PluginPath { get; set; }

        public static string CachePath { get; set; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Log("Info", data);
        }

        public void LogWarning(object data)
        {
            Log("Warning", data);
        }

        public void LogError(object data)
        {
            Log("Error", data);
        }

        /// <summary>
        /// Writes straight to the console, whereas BepInEx hands each entry to its registered log
        /// listeners.
        /// </summary>
        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        private static bool _loaded;

        public static void Start()
        {
            if (_loaded)
            {
                return;
            }

            // This stub only loads each DLL under PluginPath, searching subfolders too, and logs
            // its name; unlike BepInEx 5, it creates no plugin instances.
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly assembly = Assembly.LoadFile(path);
                Log.LogInfo("Loaded plugin assembly " + assembly.GetName().Name + " from " + assembly.Location);
            }

            _loaded = true;
        }
    }
}
