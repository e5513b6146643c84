/*
 * Static holder for the startup config and resources. Both stay null until Initialize runs, and
 * only Initialize can set them.
 */
namespace CharacterProgressionMod.Core;

internal static class PluginRuntime
{
    public static PluginConfig Config { get; private set; }
    public static ModResources Resources { get; private set; }

    public static void Initialize(PluginConfig config, ModResources resources)
    {
        Config = config;
        Resources = resources;
    }
}
