// Stand-in for the SimHub host's settings store: each key is kept as JSON in its own file under
// PluginsData in the working directory.
using System;
using System.IO;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public static class CommonSettingsExtensions
    {
        /// <summary>Folder of the settings files, relative to the working directory.</summary>
        public const string Folder = "PluginsData";

        /// <summary>The stored value for the key, or the default factory's result when none is stored yet.</summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> createDefault)
        {
            var path = PathOf(key);
            if (!File.Exists(path)) return createDefault();
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(PathOf(key), JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string PathOf(string key)
        {
            return Path.Combine(Folder, key + ".json");
        }
    }
}
