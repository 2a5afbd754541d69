using UnityEngine;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// The orb's own effects: a short red flash with a blood splash where the bats leave the hand.
    /// </summary>
    internal static class OrbEffects
    {
        private const float FlashTime = 0.3f;

        internal static void Flash(Vector3 point)
        {
            // No effects without a graphics device.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            GameObject root = new GameObject("VampirizmOrbFlash");
            root.transform.position = point;

            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.06f, 0.08f);
            light.range = 3.5f;
            light.intensity = OrbFlash.Peak;
            light.shadows = LightShadows.None;
            root.AddComponent<OrbFlash>().Setup(light, FlashTime);

            BloodSplashEffect.Play(point, Quaternion.identity);
            Object.Destroy(root, 1f);
        }
    }

    /// Fades the flash light out over its time.
    internal sealed class OrbFlash : MonoBehaviour
    {
        internal const float Peak = 3f;

        private Light _light;
        private float _began;
        private float _duration;

        internal void Setup(Light light, float duration)
        {
            _light = light;
            _duration = duration;
            _began = Time.time;
        }

        private void Update()
        {
            if (_light == null)
            {
                return;
            }

            // Squared ease-out: the light is at a quarter of its peak halfway through.
            float left = 1f - Mathf.Clamp01((Time.time - _began) / Mathf.Max(0.01f, _duration));
            _light.intensity = Peak * left * left;
            if (left <= 0f)
            {
                _light.enabled = false;
            }
        }
    }
}
