/*
 * Harmony patches that attach the mod's components to creatures and players and hook player load,
 * save, motion and rotation. PatchAll applies every patch class in this assembly, then stores the
 * config and resources that the player Awake postfix reads later. It also pushes experience tables
 * and settings into static fields on the experience-source patches. Player Load and Save are
 * bracketed so the progression components are notified around reading and writing character data.
 * The flight patches hand ground tilt, motion and rotation to a player's SkyWingsController.
 */
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch]
    internal static class Patcher
    {
        /// <summary>
        /// One Harmony instance with a fixed ID. Unpatch calls UnpatchSelf on it, which removes the
        /// patches applied under that ID.
        /// </summary>
        private static readonly Harmony Harmony = new Harmony("node.galnezo.LevelingSystem");
        private static PluginConfig _config;
        private static ModResources _resources;

        public static void PatchAll(PluginConfig config, ModResources resources)
        {
            Harmony.PatchAll(Assembly.GetExecutingAssembly());
            _config = config;
            _resources = resources;
            RewardExpOnDeath.CreatureExperienceTable = resources.CreatureExperienceTable;
            // The config Value reads happen once, during PatchAll, not on each kill.
            RewardExpOnDeath.NearbyPlayerXpRadius = config.NearbyXpRadius.Value;
            RewardExpOnDeath.LevelXpBonusPerStar = config.CreatureLevelXpBonusPerStar.Value;
            ForagingExpSourcePatch.PickableExperienceTable = resources.PickableExperienceTable;
            EnvironmentExpSourcePatch.MiningExperienceTable = resources.MiningExperienceTable;
            EnvironmentExpSourcePatch.WoodcuttingExperienceTable = resources.WoodcuttingExperienceTable;
        }

        public static void Unpatch() => Harmony.UnpatchSelf();

        [HarmonyPatch(typeof(Character))]
        internal static class CharacterInitPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("Awake")]
            private static void CharacterAwake_Postfix(Character __instance)
            {
                // Players are skipped. The component check stops a second RewardExpOnDeath from
                // being added when one is already present.
                if (__instance.IsPlayer() || __instance.GetComponent<RewardExpOnDeath>() != null) return;
                __instance.gameObject.AddComponent<RewardExpOnDeath>();
            }
        }

        [HarmonyPatch(typeof(Player))]
        internal static class PlayerInitPatch
        {
            [HarmonyPostfix]
            [HarmonyPatch("Awake")]
            private static void PlayerAwake_Postfix(Player __instance)
            {
                // Get-or-add reuses an existing component, and its table and config are reassigned
                // on every Awake. PatchAll must therefore have set _resources and _config before
                // any player wakes.
                var progression = __instance.GetComponent<PlayerLevelProgression>() ?? __instance.gameObject.AddComponent<PlayerLevelProgression>();
                progression.LevelExperienceTable = _resources.LevelExperienceTable;
                progression.Config = _config;

                var skills = __instance.GetComponent<PlayerSkillProgression>() ?? __instance.gameObject.AddComponent<PlayerSkillProgression>();
                skills.Configure(_config);
                if (__instance.GetComponent<RareSkillEffects>() == null) __instance.gameObject.AddComponent<RareSkillEffects>();
                if (__instance.GetComponent<SkyWingsController>() == null) __instance.gameObject.AddComponent<SkyWingsController>();
            }

            [HarmonyPostfix]
            [HarmonyPatch("Start")]
            private static void PlayerStart_Postfix(Player __instance)
            {
                // Only the local player gets the UI spawner, and only while no
                // ProgressionUiController instance exists. Remote players and later Start calls
                // add nothing.
                if (__instance != Player.m_localPlayer || UI.ProgressionUiController.Instance != null) return;
                __instance.gameObject.AddComponent<UI.LocalPlayerUiSpawner>();
            }

            [HarmonyPrefix]
            [HarmonyPatch("Load", new Type[] { typeof(ZPackage) })]
            private static void PlayerLoad_Prefix(Player __instance)
            {
                // Character data is applied during Load; defer the re-sync
                // until the post-load hook.
                __instance.GetComponent<PlayerSkillProgression>()?.BeginPlayerDataLoad();
                __instance.GetComponent<PlayerLevelProgression>()?.BeginPlayerDataLoad();
            }

            [HarmonyPostfix]
            [HarmonyPatch("Load", new Type[] { typeof(ZPackage) })]
            private static void PlayerLoad_Postfix(Player __instance)
            {
                // Character data has been applied at this point.
                __instance.GetComponent<PlayerSkillProgression>()?.CompletePlayerDataLoad();
                __instance.GetComponent<PlayerLevelProgression>()?.CompletePlayerDataLoad();
            }

            [HarmonyPrefix]
            [HarmonyPatch("Save", new Type[] { typeof(ZPackage) })]
            private static void PlayerSave_Prefix(Player __instance)
            {
                // As a prefix, this runs before the original Save, so both components prepare
                // before the package is written, in the same order as the Load hooks.
                __instance.GetComponent<PlayerSkillProgression>()?.PrepareForPlayerSave();
                __instance.GetComponent<PlayerLevelProgression>()?.PrepareForPlayerSave();
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundTilt")]
        internal static class SkyWingsGroundTiltPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Character __instance)
            {
                // Returning false skips the game's ground tilt. That happens only for a player
                // whose SkyWingsController reports ControlsVisualTilt, so every other character
                // tilts normally.
                return !(__instance is Player player) || !player.TryGetComponent(out SkyWingsController controller) || !controller.ControlsVisualTilt;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        internal static class SkyWingsMotionPatch
        {
            [HarmonyPrefix]
            private static void UpdateMotion_Prefix(Character __instance, float dt)
            {
                // The prefix and postfix bracket the original UpdateMotion: PrepareNativeFlight
                // runs with the same dt just before it, and CompleteNativeFlight runs right after
                // it.
                if (__instance is Player player && player.TryGetComponent(out SkyWingsController controller)) controller.PrepareNativeFlight(dt);
            }

            [HarmonyPostfix]
            private static void UpdateMotion_Postfix(Character __instance)
            {
                if (__instance is Player player && player.TryGetComponent(out SkyWingsController controller)) controller.CompleteNativeFlight();
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        internal static class SkyWingsRotationPatch
        {
            [HarmonyPrefix]
            private static bool UpdateRotation_Prefix(Character __instance, float __0, float __1, ref float __result)
            {
                // __0 and __1 are the original's first two arguments, bound by position. For an
                // active controller on a player this client owns, __result takes the flight
                // rotation and false skips the original; otherwise true lets the game rotate as
                // usual.
                if (!(__instance is Player player) || !player.TryGetComponent(out SkyWingsController controller) || !controller.IsActive || !player.IsOwner()) return true;
                __result = controller.UpdateFlightRotation(__0, __1);
                return false;
            }
        }
    }
}
