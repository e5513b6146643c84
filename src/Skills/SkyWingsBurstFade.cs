/*
 * Fades a light linearly from its intensity at Initialize to zero over duration seconds, then
 * disables it. Update does nothing until Initialize has supplied a light.
 */
using UnityEngine;

namespace CharacterProgressionMod.Skills
{
    internal sealed class SkyWingsBurstFade : MonoBehaviour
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
            float t = Mathf.Clamp01((Time.time - _startedAt) / _duration);
            _light.intensity = _initialIntensity * (1f - t);
            if (t >= 1f) _light.enabled = false;
        }
    }
}
