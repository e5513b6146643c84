/*
 * Gives experience for harvesting: a successful Pickable interaction that leaves the object
 * picked, and a successful beehive interaction scaled by the hive's level read just before it.
 * Both rewards come from PickableExperienceTable by object name. The beehive prefix hands that
 * level to its postfix through Harmony's __state.
 */
using CharacterProgressionMod.Skills;
using HarmonyLib;
using UnityEngine;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch]
    internal static class ForagingExpSourcePatch
    {
        public static XpTable PickableExperienceTable { get; set; }

        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        [HarmonyPostfix]
        private static void Interact_Postfix(Pickable __instance, Humanoid character, bool __result)
        {
            // m_picked is checked after the call, so an interaction that returned true without
            // picking anything earns nothing.
            if (!__result || !(character is Player player) || !__instance.m_picked)
            {
                return;
            }

            int reward = PickableExperienceTable?.GetXp(__instance.name) ?? 0;
            if (reward > 0 && player.TryGetComponent(out PlayerLevelProgression progression))
            {
                progression.AddExperience(reward);
            }
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
        [HarmonyPrefix]
        private static void BeehiveInteract_Prefix(ZNetView ___m_nview, ref int __state)
        {
            // Read before Interact runs, so the postfix sees the level the hive had before the
            // harvest; a missing view or ZDO reads as 0.
            __state = ___m_nview?.GetZDO()?.GetInt("level", 0) ?? 0;
        }

        [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
        [HarmonyPostfix]
        private static void BeehiveInteract_Postfix(Beehive __instance, Humanoid character, bool __result, int __state)
        {
            if (!__result || __state <= 0 || !(character is Player player))
            {
                return;
            }

            // The per-object reward is multiplied by that level; a table entry of 5 at level 3
            // awards 15, and level 0 was already rejected above.
            int reward = (PickableExperienceTable?.GetXp(__instance.name) ?? 0) * __state;
            if (reward > 0 && player.TryGetComponent(out PlayerLevelProgression progression))
            {
                progression.AddExperience(reward);
            }
        }
    }
}
