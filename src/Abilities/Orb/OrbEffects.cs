using UnityEngine;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// The orb's own effects: a short red flash with a spray of blood sparks where the bats leave
    /// the hand.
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

            CreateSparks(root.transform).Play();
            // One second outlasts the sparks' longest lifetime (0.45 s) and the light's fade.
            Object.Destroy(root, 1f);
        }

        /// <summary>
        /// A one-shot burst of 10 to 16 sparks thrown out in every direction; they shrink and fade
        /// as they fall.
        /// </summary>
        private static ParticleSystem CreateSparks(Transform parent)
        {
            GameObject owner = new GameObject("Sparks");
            owner.transform.SetParent(parent, false);
            ParticleSystem particles = owner.AddComponent<ParticleSystem>();
            // Stopped and cleared first, since some settings are refused while the system plays.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.1f, 0.12f, 1f), new Color(0.6f, 0.01f, 0.03f, 1f));
            main.gravityModifier = 0.6f;
            main.maxParticles = 16;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)10, (short)16) });

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.06f;

            ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));

            ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            // GetMaterial may return null, in which case the renderer is left without a material.
            renderer.sharedMaterial = BloodSplashEffect.GetMaterial();
            return particles;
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
