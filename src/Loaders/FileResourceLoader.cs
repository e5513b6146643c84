using System.IO;
using BepInEx;

namespace CharacterProgressionMod.Loaders
{
    public class FileResourceLoader
    {
        /// <summary>
        /// Reads the text of the file at path; an empty string when there is no such file.
        /// </summary>
        public static string Load(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        /// <summary>
        /// The plugin's folder under BepInEx's config folder, where a file can take the place of
        /// a shipped table.
        /// </summary>
        public static string ConfigFolder => Path.Combine(Paths.ConfigPath, Core.PluginInfo.ModName);
    }
}
