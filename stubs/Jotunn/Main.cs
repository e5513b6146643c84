// Stand-in for Jotunn's plugin class and logger: only what the plugin and the host call, written from their use.
using BepInEx;
using BepInEx.Logging;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.29.2";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource(Main.ModName);

        public static void LogFatal(object data) => Source.LogFatal(data);
        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogMessage(object data) => Source.LogMessage(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogDebug(object data) => Source.LogDebug(data);
    }
}
