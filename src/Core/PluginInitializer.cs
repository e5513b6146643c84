/*
 * Starts the mod when BepInEx loads it. It warns if a second leveling plugin's GUID is present,
 * applies game-version compatibility, and registers console commands and localization. It then
 * builds the config and resources and hands them to the static runtime holder, the patcher and the
 * table sync. Unity calls Update each frame to drive the sync, and OnDestroy disposes the sync and
 * removes the patches.
 */
using BepInEx;
using BepInEx.Bootstrap;
using CharacterProgressionMod.Commands;
using CharacterProgressionMod.Patches;
using CharacterProgressionMod.Skills;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace CharacterProgressionMod.Core;

[BepInPlugin("node.galnezo.LevelingSystem", PluginInfo.ModName, PluginInfo.Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(PluginDependencyFinder.Guids.SmoothbrainsJewelcrafting, BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
sealed class PluginInitializer : BaseUnityPlugin
{
    private ProgressionTableSync _tableSync;

    void Awake()
    {
        void InitCommands()
        {
            CommandManager.Instance.AddConsoleCommand(new SetLevelCommand());
            CommandManager.Instance.AddConsoleCommand(new LevelUpCommand());
        }

        if (Chainloader.PluginInfos.ContainsKey("dk.tordaro.LevelingSystem"))
        {
            Jotunn.Logger.LogWarning(
                "Legacy LevelingSystem_Fixed is also installed. Remove or disable it: LevelingSystem_SharingXP is a full replacement and running both can duplicate UI and XP behavior.");
        }

        Valheim107Compatibility.Apply(Logger);

        InitCommands();

        LocalizationSetup.Register();

        // The config is built first because the skill catalog, resources, runtime holder, patcher
        // and sync all take it. The skill catalog is initialized before ModResources is
        // constructed.
        PluginConfig config = new PluginConfig(Config);
        SkillCatalog.Initialize(config);
        ModResources resources = new ModResources(config);

        PluginRuntime.Initialize(config, resources);
        Patcher.PatchAll(config, resources);
        _tableSync = new ProgressionTableSync(config, resources);
    }

    /// <summary>
    /// If Awake threw before assigning the sync, the field stays null and each frame skips it
    /// instead of throwing.
    /// </summary>
    private void Update() => _tableSync?.Update();

    void OnDestroy()
    {
        _tableSync?.Dispose();
        Patcher.Unpatch();
    }
}
