// Stand-in for Jotunn's utilities and config types: only what the plugin calls, written from its use.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    public static class AssetUtils
    {
        // Both look in the calling assembly's manifest resources, for the one whose name ends with the given name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string LoadTextFromResources(string fileName, Assembly resourceAssembly = null)
        {
            using (Stream stream = OpenResource(fileName, resourceAssembly ?? Assembly.GetCallingAssembly()))
            {
                return stream == null ? null : new StreamReader(stream).ReadToEnd();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly = null)
        {
            using (Stream stream = OpenResource(bundleName, resourceAssembly ?? Assembly.GetCallingAssembly()))
            {
                return stream == null ? null : AssetBundle.LoadFromStream(stream);
            }
        }

        private static Stream OpenResource(string name, Assembly assembly)
        {
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(each => each.EndsWith(name, StringComparison.Ordinal));
            if (resource == null)
            {
                Logger.LogError($"Resource '{name}' was not found in {assembly.GetName().Name}.");
                return null;
            }

            return assembly.GetManifestResourceStream(resource);
        }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
    }
}
