/*
 * Drives two light effects. One flickers a light around its base intensity each frame, using
 * Perlin noise and the shared RareSkillEffects.LightIntensity scale. The other fades a light
 * linearly to zero over a set duration and then disables it. Initialize must run first, because
 * until a light is set both Update methods return at the null check.
 */
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    internal sealed class FireFistLightFlicker : MonoBehaviour
    {
        private Light _light;
        private float _baseIntensity;
        private float _seed;

        public void Initialize(Light light, float baseIntensity)
        {
            _light = light;
            _baseIntensity = baseIntensity;
            // A random offset into the noise field, so that several flickering lights do not pulse
            // in step.
            _seed = Random.value * 100f;
            _light.intensity = _baseIntensity * RareSkillEffects.LightIntensity;
            _light.enabled = RareSkillEffects.LightIntensity > 0f;
        }

        private void Update()
        {
            if (_light == null) return;
            var noise = Mathf.PerlinNoise(_seed, Time.time * 8.5f);
            var adjustment = RareSkillEffects.LightIntensity;
            // A scale of zero or less switches the light off, and it is re-checked every frame so
            // it follows live changes.
            _light.enabled = adjustment > 0f;
            // Noise from 0 to 1 maps to 0.78 to 1.12 of the scaled base; for example base 2, scale
            // 1 and noise 0.5 give 2 × 0.95 = 1.9.
            _light.intensity = _baseIntensity * adjustment * Mathf.Lerp(0.78f, 1.12f, noise);
        }
    }

    internal sealed class FireFistImpactFade : MonoBehaviour
    {
        private Light _light;
        private float _duration;
        private float _startedAt;
        private float _initialIntensity;

        public void Initialize(Light light, float duration)
        {
            _light = light;
            _duration = duration;
            _startedAt = Time.time;
            _initialIntensity = light.intensity;
        }

        private void Update()
        {
            if (_light == null) return;
            // Progress goes from 0 to 1 across the duration; with a duration of 0.5, after 0.25
            // seconds the light is at half its starting intensity.
            var progress = Mathf.Clamp01((Time.time - _startedAt) / _duration);
            _light.intensity = _initialIntensity * (1f - progress);
            if (progress >= 1f) _light.enabled = false;
        }
    }
}
