/*
 * Spawns short-lived particle effects for combat hits and level-ups. Fire-fist hits are handed to
 * RareSkillEffects. Other hits copy the critical-hit prefab and tint it for summon hits and
 * blocked weak hits. Blocked weak hits get a light shake on the local player's camera, other
 * untinted hits a stronger and longer one, and summon hits none.
 */
using CharacterProgressionMod.Core;
using CharacterProgressionMod.Skills;
using UnityEngine;

namespace CharacterProgressionMod.UI
{
    internal static class SkillVisualEffects
    {
        public static void Play(Vector3 position, CombatEffectType effectType)
        {
            if (effectType == CombatEffectType.FireFistHit)
            {
                RareSkillEffects.PlayFireImpact(position);
                return;
            }
            GameObject effectPrefab = PluginRuntime.Resources?.CriticalHitEffectPrefab;
            if (effectPrefab == null) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, position, Quaternion.identity);
            // Clears hide flags and activates the copy so it renders as a normal scene object; it
            // is removed after 4 seconds.
            effect.hideFlags = HideFlags.None;
            effect.SetActive(true);
            if (effectType == CombatEffectType.SummonHit) Tint(effect, new Color(.2f, .75f, 1f, 1f));
            else if (effectType == CombatEffectType.WeakHitBlocked)
            {
                Tint(effect, new Color(.1f, .95f, 1f, 1f));
                if (GameCamera.instance != null && Player.m_localPlayer != null)
                    GameCamera.instance.AddShake(Player.m_localPlayer.transform.position, 4f, .12f, false);
            }
            else if (GameCamera.instance != null && Player.m_localPlayer != null)
                GameCamera.instance.AddShake(Player.m_localPlayer.transform.position, 10f, .25f, false);
            UnityEngine.Object.Destroy(effect, 4f);
        }

        public static void PlayLevelUp(Player player)
        {
            // Skipped for a null player or when the LevelUpVFX setting is off; it plays when no
            // config is loaded. Parenting to the player makes the effect follow them, and it is
            // destroyed after 6 seconds.
            if (player == null || !(PluginRuntime.Config?.LevelUpVFX.Value ?? true)) return;
            GameObject effectPrefab = PluginRuntime.Resources?.LevelUpEffectPrefab;
            if (effectPrefab == null) return;
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, player.GetCenterPoint(),
                Quaternion.identity, player.transform);
            effect.hideFlags = HideFlags.None;
            effect.SetActive(true);
            UnityEngine.Object.Destroy(effect, 6f);
        }

        private static void Tint(GameObject effect, Color color)
        {
            foreach (ParticleSystem particle in effect.GetComponentsInChildren<ParticleSystem>(true))
            {
                // MainModule is a struct view onto the system, so assigning through the local copy
                // still changes the particle system; inactive children are tinted too.
                ParticleSystem.MainModule main = particle.main;
                main.startColor = color;
            }
        }
    }
}
