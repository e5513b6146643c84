// Starts the plugin as the example does, on a fresh world and a fresh config file; the tests run
// one at a time since the host's world is shared.
using System.IO;
using BepInEx;
using CharacterProgressionMod.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CharacterProgressionMod.Tests
{
    internal static class Plugin
    {
        public static Host Start(bool keepConfig = false)
        {
            if (!keepConfig && Directory.Exists(Paths.ConfigPath))
            {
                Directory.Delete(Paths.ConfigPath, true);
            }

            return new Host();
        }
    }
}
