using Jotunn.Utils;

namespace CharacterProgressionMod.Loaders
{
    /// <summary>
    /// Provides access to embedded plugin resources.
    /// </summary>
    public static class EmbeddedResourceLoader
    {
        /// <summary>
        /// Loads text from an embedded resource of the plugin assembly.
        /// </summary>
        /// <param name="path">Resource path using the format {folder}.{file_name} where . are used as directory separator</param>
        /// <returns>string read from the embedded resource</returns>
        public static string Load(string path)
        {
            // Paths use dots as folder separators, for example "data.table.json".
            return AssetUtils.LoadTextFromResources(path);
        }
    }
}
