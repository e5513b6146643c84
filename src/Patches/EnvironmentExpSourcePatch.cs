/*
 * Hooks damage on trees, logs, rocks and destructibles so that a player's chop or pickaxe hit is
 * scaled by their Woodcutting or Mining multiplier and earns experience looked up by the target's
 * object name. Each prefix passes the object's name and minimum tool tier to ApplyWoodcutting or
 * ApplyMining. These drop hits that lack the matching damage type, fall below that tier or don't
 * come from a player. Award then adds the table's reward to the player's level progression. The
 * two tables are assigned from outside; while one is null, hits are still scaled but give no
 * experience.
 */
using CharacterProgressionMod.Skills;
using HarmonyLib;
using UnityEngine;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch]
    internal static class EnvironmentExpSourcePatch
    {
        public static XpTable MiningExperienceTable { get; set; }
        public static XpTable WoodcuttingExperienceTable { get; set; }

        /// <summary>
        /// As a prefix this runs before the game handles the hit, so changing m_chop here changes
        /// the damage the tree actually takes.
        /// </summary>
        [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
        [HarmonyPrefix]
        private static void TreeBaseDamage_Prefix(TreeBase __instance, HitData hit)
        {
            ApplyWoodcutting(__instance.name, hit, __instance.m_minToolTier);
        }

        [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
        [HarmonyPrefix]
        private static void TreeLogDamage_Prefix(TreeLog __instance, HitData hit)
        {
            ApplyWoodcutting(__instance.name, hit, __instance.m_minToolTier);
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Damage))]
        [HarmonyPrefix]
        private static void MineRockDamage_Prefix(MineRock __instance, HitData hit)
        {
            ApplyMining(__instance.name, hit, __instance.m_minToolTier);
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Damage))]
        [HarmonyPrefix]
        private static void MineRock5Damage_Prefix(MineRock5 __instance, HitData hit)
        {
            ApplyMining(__instance.name, hit, __instance.m_minToolTier);
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        [HarmonyPrefix]
        private static void DestructibleDamage_Prefix(Destructible __instance, HitData hit)
        {
            // Pickaxe damage is tested first, so a hit that carries both pickaxe and chop damage
            // counts as mining only.
            if (hit != null && hit.m_damage.m_pickaxe > 0f)
            {
                ApplyMining(__instance.name, hit, __instance.m_minToolTier);
            }
            else if (hit != null && hit.m_damage.m_chop > 0f)
            {
                ApplyWoodcutting(__instance.name, hit, __instance.m_minToolTier);
            }
        }

        private static void ApplyWoodcutting(string targetName, HitData hit, int minimumToolTier)
        {
            // A hit below the object's minimum tool tier gets neither the multiplier nor
            // experience.
            if (hit == null || hit.m_damage.m_chop <= 0f || hit.m_toolTier < minimumToolTier
                || !(hit.GetAttacker() is Player player))
            {
                return;
            }

            if (player.TryGetComponent(out PlayerSkillProgression skills))
            {
                // Only chop damage is scaled; with a multiplier of 1.2, 50 chop becomes 60.
                // Experience is given on every qualifying Damage call, not once per felled target.
                hit.m_damage.m_chop *= skills.GetMultiplier(SkillId.Woodcutting);
            }
            Award(player, WoodcuttingExperienceTable?.GetXp(targetName) ?? 0);
        }

        private static void ApplyMining(string targetName, HitData hit, int minimumToolTier)
        {
            if (hit == null || hit.m_damage.m_pickaxe <= 0f || hit.m_toolTier < minimumToolTier
                || !(hit.GetAttacker() is Player player))
            {
                return;
            }

            if (player.TryGetComponent(out PlayerSkillProgression skills))
            {
                hit.m_damage.m_pickaxe *= skills.GetMultiplier(SkillId.Mining);
            }
            Award(player, MiningExperienceTable?.GetXp(targetName) ?? 0);
        }

        private static void Award(Player player, int reward)
        {
            // Rewards of zero or less are dropped, and a player without PlayerLevelProgression
            // gets nothing.
            if (reward > 0 && player.TryGetComponent(out PlayerLevelProgression progression))
            {
                progression.AddExperience(reward);
            }
        }
    }
}
