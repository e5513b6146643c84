using BepInEx;

namespace CharacterProgressionMod.Loaders
{
    public class FileResourceLoader
    {
        /// <summary>
        /// Always returns an empty string, whatever path is passed.
        /// </summary>
        public static string Load(string path)
        {
            return string.Empty;
        }
    }
}
