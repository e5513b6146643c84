/*
 * Adds three hooks for rare skills. One cancels the player's death when a second life activates.
 * Another lets the build requirement check skip a stonecutter or workbench station when the player
 * has the matching remote skill. The third raises trophy drop chances for a player who recently
 * hit the dying character. The build and drop hooks change piece or drop data only for the
 * duration of the call: the prefix stores the original in __state, and the postfix or finalizer
 * writes it back.
 */
using System;
using System.Collections.Generic;
using CharacterProgressionMod.Skills;
using HarmonyLib;
using UnityEngine;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch]
    internal static class RareSkillPatches
    {
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPrefix]
        private static bool PlayerOnDeath_Prefix(Player __instance)
        {
            // Returning false skips Player.OnDeath; that happens only when the player has
            // PlayerSkillProgression and TryActivateSecondLife succeeds.
            return !__instance.TryGetComponent(out PlayerSkillProgression skills) || !skills.TryActivateSecondLife();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPrefix]
        private static void HaveRequirements_Prefix(Player __instance, Piece piece, ref CraftingStation __state)
        {
            CraftingStation original = piece?.m_craftingStation;
            if (original == null || !__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                return;
            }

            // Both the object name and the display name are lowercased and searched. "stonecutter"
            // is tested first, so such a station is judged only by RemoteStonecutter and never by
            // the workbench skill.
            string station = $"{original.name} {original.m_name}".ToLowerInvariant();
            bool remote = station.Contains("stonecutter")
                ? skills.HasSkill(SkillId.RemoteStonecutter)
                : station.Contains("workbench") && skills.HasSkill(SkillId.RemoteWorkbench);
            if (!remote)
            {
                return;
            }

            __state = original;
            // The station is cleared only for this HaveRequirements call; the postfix restores it
            // from __state.
            piece.m_craftingStation = null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPostfix]
        private static void HaveRequirements_Postfix(Piece piece, CraftingStation __state)
        {
            // __state stays null when the prefix made no change, so the piece is left alone.
            if (piece != null && __state != null)
            {
                piece.m_craftingStation = __state;
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyPrefix]
        private static void GenerateDropList_Prefix(CharacterDrop __instance, Character ___m_character,
            ref List<TrophyChanceState> __state)
        {
            // The killer is whoever RewardExpOnDeath reports as the recent player attacker within
            // the 30f window; without one, drops are unchanged.
            Player killer = ___m_character?.GetComponent<RewardExpOnDeath>()?.GetRecentPlayerAttacker(30f);
            if (killer == null || !killer.TryGetComponent(out PlayerSkillProgression skills))
            {
                return;
            }

            float multiplier = skills.GetMultiplier(SkillId.TrophyFind);
            // A multiplier of 1 or less leaves __state null, so the finalizer has nothing to undo.
            if (multiplier <= 1f)
            {
                return;
            }

            __state = new List<TrophyChanceState>();
            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                ItemDrop item = drop?.m_prefab?.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
                {
                    continue;
                }

                __state.Add(new TrophyChanceState {Drop = drop, OriginalChance = drop.m_chance});
                // Only drops whose item type is Trophy are raised. Clamp01 keeps the chance in
                // 0..1, so 0.1 at ×1.5 becomes 0.15 while 0.8 at ×1.5 caps at 1.
                drop.m_chance = Mathf.Clamp01(drop.m_chance * multiplier);
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        [HarmonyFinalizer]
        private static Exception GenerateDropList_Finalizer(Exception __exception, List<TrophyChanceState> __state)
        {
            // A finalizer runs even when GenerateDropList throws, so the raised chances are
            // restored in every case; returning __exception passes any exception on unchanged.
            if (__state != null)
            {
                foreach (TrophyChanceState state in __state)
                {
                    state.Drop.m_chance = state.OriginalChance;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Pairs a drop with its chance from before the trophy boost so the finalizer can put it
        /// back.
        /// </summary>
        private sealed class TrophyChanceState
        {
            public CharacterDrop.Drop Drop { get; set; }
            public float OriginalChance { get; set; }
        }
    }
}
