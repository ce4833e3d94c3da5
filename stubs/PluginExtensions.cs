// Stand-in for SimHub's plug-in extension methods. SimHub, the host program, can't run here:
// settings are kept as one JSON file per plug-in and name under PluginsData/Common in the current
// folder, and properties and actions are handed on to the plug-in's PluginManager.
using System;
using System.IO;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    /// <summary>Settings, properties and actions of a plug-in.</summary>
    public static class PluginExtensions
    {
        private static readonly object SettingsLock = new object();

        /// <summary>Reads the plug-in's settings of that name, or the factory's value when there is no file.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string name, Func<T> factory)
        {
            var path = SettingsPath(plugin, name);
            lock (SettingsLock)
            {
                if (!File.Exists(path)) return factory();
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
            }
        }

        /// <summary>Writes the plug-in's settings of that name.</summary>
        public static void SaveCommonSettings<T>(this IPlugin plugin, string name, T value)
        {
            var path = SettingsPath(plugin, name);
            lock (SettingsLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
            }
        }

        /// <summary>Attaches a property that the host reads through the plug-in's PluginManager.</summary>
        public static void AttachDelegate<T>(this IPlugin plugin, string name, Func<T> getter)
            => plugin.PluginManager.AttachDelegate(name, () => getter());

        /// <summary>Adds an action that the host fires through the plug-in's PluginManager.</summary>
        public static void AddAction(this IPlugin plugin, string name, Action action)
            => plugin.PluginManager.AddAction(name, plugin.GetType(), action);

        private static string SettingsPath(IPlugin plugin, string name)
            => Path.Combine(Environment.CurrentDirectory, "PluginsData", "Common", plugin.GetType().Name + "." + name + ".json");
    }
}
