/*
 * Scales a summon's max health by its owner's SummonHealth multiplier. The unbonused max and the
 * last applied multiplier are kept in the creature's ZDO, so repeated calls rebuild from that base
 * instead of compounding. RefreshOwnedSummons checks every loaded character and applies the bonus
 * to those whose resolved owner is the given player.
 */
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    internal static class SummonBonusService
    {
        private static readonly int BaseHealthKey = StringExtensionMethods.GetStableHashCode("LevelingSystem.SummonBaseHealth");
        private static readonly int HealthMultiplierKey = StringExtensionMethods.GetStableHashCode("LevelingSystem.SummonHealthMultiplier");

        public static void ApplyHealthBonus(Character summon, Player owner)
        {
            // Only the client that owns the summon's network object changes it, and players are
            // never scaled.
            if (summon == null || owner == null || summon.IsPlayer() || !summon.IsOwner()) return;
            if (!owner.TryGetComponent(out PlayerSkillProgression skills)) return;
            var zdo = summon.m_nview?.GetZDO();
            if (zdo == null) return;

            // For example, with a stored base of 100 and an applied multiplier of 1.5, a max of
            // 150 matches, so the base stays. A multiplier of 1.8 then gives a max of 180, and a
            // summon at 75 of 150 health (ratio 0.5) is set to 90.
            float appliedMultiplier = Mathf.Max(1f, zdo.GetFloat(HealthMultiplierKey, 1f));
            float currentMax = Mathf.Max(1f, summon.GetMaxHealth());
            float baseMax = zdo.GetFloat(BaseHealthKey, 0f);
            if (baseMax <= 0f)
            {
                baseMax = currentMax / appliedMultiplier;
                zdo.Set(BaseHealthKey, baseMax);
            }
            else if (!Mathf.Approximately(currentMax, baseMax * appliedMultiplier))
            {
                // The creature's max health changed after our previous bonus.
                // Re-anchor instead of multiplying by our stale multiplier again.
                baseMax = currentMax / appliedMultiplier;
                zdo.Set(BaseHealthKey, baseMax);
            }

            float desiredMultiplier = skills.GetMultiplier(SkillId.SummonHealth);
            float desiredMax = Mathf.Max(1f, baseMax * desiredMultiplier);
            if (Mathf.Approximately(currentMax, desiredMax)) return;

            // Preserve relative health when the max health changes.
            float currentRatio = Mathf.Clamp01(summon.GetHealth() / currentMax);
            summon.SetMaxHealth(desiredMax);
            summon.SetHealth(Mathf.Max(1f, desiredMax * currentRatio));
            zdo.Set(HealthMultiplierKey, desiredMultiplier);
        }

        public static void RefreshOwnedSummons(Player owner)
        {
            if (owner == null || !owner.IsOwner()) return;
            foreach (var summon in Character.GetAllCharacters())
            {
                if (summon == null) continue;
                var resolvedOwner = SummonOwnerResolver.Resolve(summon);
                // Resolve may already call RememberOwner, which applies the bonus. In that case
                // this second call finds the max already at its target and returns.
                if (resolvedOwner == owner) ApplyHealthBonus(summon, owner);
            }
        }
    }
}
