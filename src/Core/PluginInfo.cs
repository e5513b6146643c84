/*
 * Name, version and identifier of the plugin; the identifier also prefixes RPC names and the
 * Harmony id.
 */
namespace CharacterProgressionMod.Core
{
    public static class PluginInfo
    {
        public const string ModName = "LevelingSystem";
        public const string Version = "2.5.6";
        public const string Guid = "com.example.LevelingSystem";
    }
}
