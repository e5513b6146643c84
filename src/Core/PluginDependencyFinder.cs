/*
 * Checks whether the BepInEx chainloader has loaded a plugin with a given GUID; Guids holds the
 * GUID also declared as a soft dependency.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System.Linq;

namespace CharacterProgressionMod.Core;

internal static class PluginDependencyFinder
{
    public static bool CanFind(string pluginGuid)
    {
        // The match is exact, case-sensitive string equality on each loaded plugin's metadata
        // GUID.
        return (from plugin in Chainloader.PluginInfos.Values where plugin.Metadata.GUID == pluginGuid select plugin).Any();
    }

    public static class Guids
    {
        public const string SmoothbrainsJewelcrafting = "org.bepinex.plugins.jewelcrafting";
    }
}
