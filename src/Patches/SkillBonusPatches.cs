/*
 * Applies a player's skill bonuses to combat and character stats. The RPC_Damage prefix handles
 * outgoing hits on characters that are neither players nor in the Players faction. It credits the
 * attacking player, or the player resolved as a summoned attacker's owner, for experience. It then
 * scales the damage with the player's damage skills and critical hits, or a summon's damage by
 * SummonDamage. The ApplyDamage prefix handles incoming hits on players: it zeroes them under
 * second-life protection or fall-damage immunity, and otherwise applies resistances and then
 * weak-hit immunity. DamageArmorDurability is skipped for the same weak hits. The remaining hooks
 * add flat bonuses to maximum health, stamina, eitr and carry weight, and scale regeneration and
 * movement speed.
 */
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using HarmonyLib;
using UnityEngine;

namespace CharacterProgressionMod.Patches
{
    [HarmonyPatch]
    internal static class SkillBonusPatches
    {
        /// <summary>
        /// High priority makes this prefix run before lower-priority prefixes on RPC_Damage, so
        /// they see the already scaled damage.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage), typeof(long), typeof(HitData))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void RpcDamage_Prefix(Character __instance, HitData hit)
        {
            // Hits on players or on Players-faction characters get no bonus and register no
            // attacker.
            if (hit == null || __instance == null || __instance is Player || __instance.GetFaction() == Character.Faction.Players)
            {
                return;
            }

            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker == __instance)
            {
                return;
            }

            if (attacker is Player player)
            {
                __instance.GetComponent<RewardExpOnDeath>()?.RegisterPlayerAttacker(player);
                // Per-type bonuses come before the critical hit, so the crit scales the boosted
                // damage, including FireFist's added fire. For example, 50 slash ×1.2 gives 60,
                // and a 50% crit then gives 90.
                ApplyPlayerDamageBonuses(player, hit);
                ApplyCriticalHit(player, hit);
                return;
            }

            // A non-player attacker counts only if SummonOwnerResolver maps it to a player who has
            // PlayerSkillProgression.
            Player owner = SummonOwnerResolver.Resolve(attacker);
            if (owner == null || !owner.TryGetComponent(out PlayerSkillProgression ownerSkills))
            {
                return;
            }

            __instance.GetComponent<RewardExpOnDeath>()?.RegisterPlayerAttacker(owner);
            // The owner is credited and the summon's health bonus is applied on each hit before
            // the multiplier check, so both happen even when SummonDamage gives no boost.
            SummonBonusService.ApplyHealthBonus(attacker, owner);
            float damageMultiplier = ownerSkills.GetMultiplier(SkillId.SummonDamage);
            if (damageMultiplier <= 1f)
            {
                return;
            }

            // Modify scales every damage type of the hit by the same factor.
            hit.m_damage.Modify(damageMultiplier);
            if (PluginRuntime.Config?.SummonHitVfx.Value ?? true)
            {
                ownerSkills.RequestCombatEffect(__instance.GetCenterPoint(), CombatEffectType.SummonHit);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth), typeof(float))]
        [HarmonyPrefix]
        private static void SetMaxHealth_Prefix(Character __instance, ref float health)
        {
            if (__instance is Player player && player.TryGetComponent(out PlayerSkillProgression skills))
            {
                // The bonus is added to the value passed in before SetMaxHealth uses it.
                health += skills.GetBonus(SkillId.Vitality);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetMaxStamina), typeof(float), typeof(bool))]
        [HarmonyPrefix]
        private static void SetMaxStamina_Prefix(Player __instance, ref float stamina)
        {
            if (__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                stamina += skills.GetBonus(SkillId.Endurance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetMaxEitr), typeof(float), typeof(bool))]
        [HarmonyPrefix]
        private static void SetMaxEitr_Prefix(Player __instance, ref float eitr)
        {
            if (__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                eitr += skills.GetBonus(SkillId.ArcaneCapacity);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
        [HarmonyPostfix]
        private static void GetMaxCarryWeight_Postfix(Player __instance, ref float __result)
        {
            if (__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                __result += skills.GetBonus(SkillId.CarryWeight);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        [HarmonyPostfix]
        private static void ModifyHealthRegen_Postfix(Character ___m_character, ref float regenMultiplier)
        {
            if (___m_character is Player player && player.TryGetComponent(out PlayerSkillProgression skills))
            {
                // Each regen multiplier is multiplied, not added, so it stacks with the game's own
                // regen modifiers.
                regenMultiplier *= skills.GetMultiplier(SkillId.HealthRegen);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        [HarmonyPostfix]
        private static void ModifyStaminaRegen_Postfix(Character ___m_character, ref float staminaMultiplier)
        {
            if (___m_character is Player player && player.TryGetComponent(out PlayerSkillProgression skills))
            {
                staminaMultiplier *= skills.GetMultiplier(SkillId.StaminaRegen);
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        [HarmonyPostfix]
        private static void ModifyEitrRegen_Postfix(Character ___m_character, ref float eitrMultiplier)
        {
            if (___m_character is Player player && player.TryGetComponent(out PlayerSkillProgression skills))
            {
                // Unlike the other regen hooks, EitrRegen is read as a bonus and converted: 1 +
                // bonus / 200, so a bonus of 40 gives ×1.2.
                eitrMultiplier *= 1f + skills.GetBonus(SkillId.EitrRegen) / 200f;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetJogSpeedFactor))]
        [HarmonyPostfix]
        private static void GetJogSpeedFactor_Postfix(Player __instance, ref float __result)
        {
            if (__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                // The bonus is treated as a percentage of the speed factor; a bonus of 10 adds
                // 0.1. Run speed below uses the same rule.
                __result += skills.GetBonus(SkillId.MovementSpeed) / 100f;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetRunSpeedFactor))]
        [HarmonyPostfix]
        private static void GetRunSpeedFactor_Postfix(Player __instance, ref float __result)
        {
            if (__instance.TryGetComponent(out PlayerSkillProgression skills))
            {
                __result += skills.GetBonus(SkillId.MovementSpeed) / 100f;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void ApplyDamage_Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null)
            {
                return;
            }

            if (__instance is Player player)
            {
                // Fall damage is negated if either RareSkillEffects or SkyWingsController reports
                // it should be.
                bool immuneToFallDamage = hit.m_hitType == HitData.HitType.Fall
                    && ((player.TryGetComponent(out RareSkillEffects rareSkillEffects) && rareSkillEffects.ShouldNegateFallDamage)
                        || (player.TryGetComponent(out SkyWingsController skyWings) && skyWings.ShouldNegateFallDamage));
                if (player.TryGetComponent(out PlayerSkillProgression progression)
                    && (progression.IsSecondLifeProtected || immuneToFallDamage))
                {
                    // Zeroing the hit and returning early skips resistances and the weak-hit
                    // check.
                    hit.m_damage.Modify(0f);
                    return;
                }
                // Resistances are applied first, so weak-hit immunity compares its threshold
                // against the damage left after resistance.
                ApplyPlayerResistances(player, hit);
                ApplyWeakHitImmunity(player, hit);
                return;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.DamageArmorDurability))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool DamageArmorDurability_Prefix(Character __instance, HitData hit)
        {
            // Returning false skips armor wear for a hit that weak-hit immunity would block; the
            // skills out value isn't needed here.
            return !(__instance is Player player) || !ShouldBlockWeakHit(player, hit, out _);
        }

        private static void ApplyWeakHitImmunity(Player victim, HitData hit)
        {
            if (!ShouldBlockWeakHit(victim, hit, out PlayerSkillProgression skills))
            {
                return;
            }

            hit.m_damage.Modify(0f);
            if (PluginRuntime.Config?.WeakHitImmunityVfx.Value ?? true)
            {
                skills.RequestCombatEffect(victim.GetCenterPoint(), CombatEffectType.WeakHitBlocked);
            }
        }

        private static bool ShouldBlockWeakHit(Player victim, HitData hit, out PlayerSkillProgression skills)
        {
            skills = null;
            if (victim == null || hit == null || !victim.TryGetComponent(out skills))
            {
                return false;
            }

            float threshold = skills.GetBonus(SkillId.WeakHitImmunity);
            float damage = hit.GetTotalDamage();
            // Only hits above 0.1 and at most the threshold are blocked; with a threshold of 5, a
            // 4-damage hit is blocked and a 6-damage hit is not.
            if (threshold <= 0f || damage <= 0.1f || damage > threshold)
            {
                return false;
            }

            Character attacker = hit.GetAttacker();
            // Only non-player attackers that are enemies of the victim qualify. Bosses are
            // excluded unless the config allows them, or when no config is loaded.
            if (attacker == null || attacker == victim || attacker.IsPlayer() || !BaseAI.IsEnemy(attacker, victim))
            {
                return false;
            }
            return !attacker.IsBoss() || (PluginRuntime.Config?.WeakHitImmunityAffectsBosses.Value ?? false);
        }

        private static void ApplyCriticalHit(Player player, HitData hit)
        {
            if (!player.TryGetComponent(out PlayerSkillProgression progression))
            {
                return;
            }

            float chance = progression.GetBonus(SkillId.CriticalChance) / 100f;
            // The CriticalChance bonus is a percentage, so 25 gives a 0.25 chance against
            // Random.value.
            if (chance <= 0f || UnityEngine.Random.value >= chance)
            {
                return;
            }

            // A CriticalDamage bonus of 50 makes the multiplier 1.5.
            float multiplier = 1f + progression.GetBonus(SkillId.CriticalDamage) / 100f;
            hit.m_damage.Modify(multiplier);
            if (PluginRuntime.Config?.CriticalHitVfx.Value ?? true)
            {
                progression.RequestCombatEffect(hit.m_point, CombatEffectType.CriticalHit);
            }
        }

        private static void ApplyPlayerDamageBonuses(Player player, HitData hit)
        {
            if (!player.TryGetComponent(out PlayerSkillProgression progression))
            {
                return;
            }

            float physical = progression.GetMultiplier(SkillId.PhysicalDamage);
            hit.m_damage.m_blunt *= physical;
            hit.m_damage.m_slash *= physical;
            hit.m_damage.m_pierce *= physical;

            float elemental = progression.GetMultiplier(SkillId.ElementalDamage);
            hit.m_damage.m_fire *= elemental;
            hit.m_damage.m_frost *= elemental;
            hit.m_damage.m_lightning *= elemental;
            hit.m_damage.m_poison *= elemental;
            hit.m_damage.m_spirit *= elemental;

            if (progression.HasSkill(SkillId.FireFist))
            {
                // The flat fire is added after the elemental multiplier, so ElementalDamage
                // doesn't scale it. It falls back to 20 when no config is loaded, and it is added
                // on every hit.
                hit.m_damage.m_fire += PluginRuntime.Config?.FireFistDamage.Value ?? 20f;
                progression.RequestCombatEffect(hit.m_point, CombatEffectType.FireFistHit);
            }
        }

        private static void ApplyPlayerResistances(Player player, HitData hit)
        {
            if (!player.TryGetComponent(out PlayerSkillProgression progression))
            {
                return;
            }

            // The general and the specific resistance multiply. For example, 20% physical and 10%
            // blunt give 0.8 × 0.9 = 0.72 of the blunt damage.
            float physical = ResistanceMultiplier(progression.GetBonus(SkillId.PhysicalResistance));
            hit.m_damage.m_blunt *= physical * ResistanceMultiplier(progression.GetBonus(SkillId.BluntResistance));
            hit.m_damage.m_slash *= physical * ResistanceMultiplier(progression.GetBonus(SkillId.SlashResistance));
            hit.m_damage.m_pierce *= physical * ResistanceMultiplier(progression.GetBonus(SkillId.PierceResistance));

            float elemental = ResistanceMultiplier(progression.GetBonus(SkillId.ElementalResistance));
            hit.m_damage.m_fire *= elemental * ResistanceMultiplier(progression.GetBonus(SkillId.FireResistance));
            hit.m_damage.m_frost *= elemental * ResistanceMultiplier(progression.GetBonus(SkillId.FrostResistance));
            hit.m_damage.m_lightning *= elemental * ResistanceMultiplier(progression.GetBonus(SkillId.LightningResistance));
            hit.m_damage.m_poison *= elemental * ResistanceMultiplier(progression.GetBonus(SkillId.PoisonResistance));
            hit.m_damage.m_spirit *= elemental * ResistanceMultiplier(progression.GetBonus(SkillId.SpiritResistance));
        }

        private static float ResistanceMultiplier(float resistancePercent)
        {
            // Clamped at 0, so a total resistance over 100% zeroes that damage type instead of
            // making it negative.
            return Mathf.Max(0f, 1f - resistancePercent / 100f);
        }
    }
}
