// Stand-in for BepInEx's chainloader. LoadPlugin is the stand-in's own way for the host to load one plugin class
// as the chainloader would: hard and soft dependencies found among the loaded assemblies are loaded first,
// the plugin is listed in PluginInfos and then added to the manager object (Awake, OnEnable).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static GameObject ManagerObject { get; private set; }

        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo loaded) && loaded.Instance != null)
            {
                return loaded.Instance;
            }

            // Only the GUID and flags are read here. No minimum version is compared, and no
            // BepInIncompatibility or BepInProcess attribute is checked, whereas the BepInEx
            // chainloader skips a plugin on those grounds.
            foreach (BepInDependency dependency in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if (PluginInfos.TryGetValue(dependency.DependencyGUID, out PluginInfo present) && present.Instance != null)
                {
                    continue;
                }

                Type dependencyType = FindPluginType(dependency.DependencyGUID, pluginType.Assembly);
                if (dependencyType != null)
                {
                    LoadPlugin(dependencyType);
                }
                else if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {dependency.DependencyGUID}");
                    return null;
                }
            }

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            Log.LogInfo($"Loading [{info}]");
            // BaseUnityPlugin's constructor sets info.Instance, so the entry is complete before Awake runs.
            ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }

        private static Type FindPluginType(string guid, Assembly requester)
        {
            foreach (AssemblyName reference in requester.GetReferencedAssemblies())
            {
                try { Assembly.Load(reference); } catch (Exception) { }
            }

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!assembly.GetReferencedAssemblies().Any(reference => reference.Name == "BepInEx"))
                {
                    continue;
                }

                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).ToArray(); }
                Type match = types.FirstOrDefault(type =>
                    typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract &&
                    type.GetCustomAttribute<BepInPlugin>()?.GUID == guid);
                if (match != null)
                {
                    return match;
                }
            }

            return null;
        }
    }
}
