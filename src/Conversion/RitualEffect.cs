/*
 * Plays a timed crimson light-and-particle effect on a player, started through a network RPC.
 * Register binds the RPC on the player's ZNetView. Broadcast sends it to everybody, but only from
 * the client that owns that view. Each receiver checks that the sender owns the player's ZDO and
 * that no effect is already attached, then adds a child object and calls Begin. Update ramps a
 * flickering point light over ChargeTime, then Strike adds the column and shockwave bursts, a
 * camera shake and the configured effects, while the light fades over FadeTime.
 */
using Vampirizm.Abilities;
using Vampirizm.Configuration;
using Vampirizm.Core;
using UnityEngine;

namespace Vampirizm.Conversion
{
    /// <summary>
    /// The visual language of a convergence: a column of blood-crimson light forms about the
    /// hands, condenses, concentrates and is struck as a beam - a shockwave, a darkened
    /// burst of mist and particles.
    ///
    /// It runs as an object of its own, riding the player, and is started on every client
    /// through an RPC on the player's view.
    /// </summary>
    internal sealed class RitualEffect : MonoBehaviour
    {
        internal const string RitualRpc = "Vampirizm_Ritual";

        private const float ChargeTime = 1.8f;
        private const float FadeTime = 1.2f;
        /// <summary>
        /// 1.8 + 1.2 + 1.3 = 4.3 s, which leaves 1.3 s after the light fades for the last particles
        /// to finish.
        /// </summary>
        private const float Lifetime = ChargeTime + FadeTime + 1.3f;
        private const float ChargeLight = 3f;
        private const float StrikeLight = 9f;

        // A hue of its own - a ritual, not the fire that consecrates
        private static readonly Color Glow = new Color(1f, 0.08f, 0.1f);

        private Player _player;
        private Light _light;
        private float _start;
        /// <summary>
        /// Set when the effect rides this client's own player, and passed to the spawner.
        /// </summary>
        private bool _local;
        /// <summary>
        /// Once set, Update stops charging and only fades the light.
        /// </summary>
        private bool _struck;

        /// <summary>Registers the ritual RPC on the player's view.</summary>
        internal static void Register(Player player)
        {
            var view = player.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null) return;
            // The handler captures this player and view, so each player's RPC acts on that player
            // alone.
            view.Register(RitualRpc, (long sender) => OnRitual(player, view, sender));
        }

        /// <summary>Fired by the owning client; sends the ritual to everybody.</summary>
        internal static void Broadcast(Player player)
        {
            var view = player.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
                view.InvokeRPC(ZNetView.Everybody, RitualRpc);
        }

        private static void OnRitual(Player player, ZNetView view, long sender)
        {
            // The RPC is dropped unless its sender owns the player's ZDO, so only the owning
            // client can start the effect.
            if (player == null || !view.IsValid() || view.GetZDO().GetOwner() != sender) return;
            if (player.GetComponentInChildren<RitualEffect>() != null) return;   // not twice over
            var go = new GameObject("VampirizmRitual");
            // The local transform is kept, so the object follows the player from the player's
            // origin.
            go.transform.SetParent(player.transform, false);
            go.AddComponent<RitualEffect>().Begin(player);
        }

        private void Begin(Player player)
        {
            _player = player;
            _local = player == Player.m_localPlayer;
            _start = Time.time;

            // The column's own light, hanging between the hands
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Glow;
            _light.range = 7f;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            transform.localPosition = Vector3.up * 0.1f;

            CreateVortex(transform);

            var settings = Plugin.Instance?.Settings;
            if (settings != null)
                EffectSpawner.SpawnAll(settings.RuneStartEffects.Value, _player.GetCenterPoint(), _local);

            // Destroying this object also removes the light and the particle systems parented
            // under it.
            Destroy(gameObject, Lifetime);
        }

        private void Update()
        {
            float age = Time.time - _start;
            if (!_struck)
            {
                // For example, at age 0.9 the charge is 0.5. Squared that is 0.25, and flicker
                // ranges from 0.5 to 1, so the intensity lies between 0.375 and 0.75.
                float charge = Mathf.Clamp01(age / ChargeTime);
                float flicker = 0.75f + 0.25f * Mathf.Sin(age * 9f);
                _light.intensity = ChargeLight * charge * charge * flicker;
                // Strike runs on the first frame at or after ChargeTime, and the fade begins on
                // the next frame.
                if (age >= ChargeTime) Strike();
                return;
            }
            // For example, at age 2.4 the fade ratio is 0.5, so intensity is 4.5; from age 3.0 it
            // is zero.
            _light.intensity = StrikeLight * (1f - Mathf.Clamp01((age - ChargeTime) / FadeTime));
        }

        private void Strike()
        {
            // Set first, so Update never calls Strike a second time.
            _struck = true;

            CreateColumn(transform);
            CreateShockwave(transform);

            Vector3 at = _player != null ? _player.GetCenterPoint() : transform.position;
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(at, 20f, 2.5f, false);

            var settings = Plugin.Instance?.Settings;
            if (settings != null)
                EffectSpawner.SpawnAll(settings.RuneStrikeEffects.Value, at, _local);
        }

        // ------------------------------------------------------------------

        /// <summary>A column coiling upward, starving into the hands.</summary>
        private static void CreateVortex(Transform parent)
        {
            // Emits from a flat ring of radius 1.6 and rises at 1.4 while orbiting the vertical
            // axis, drawn inward by the negative radial speed. About 162 particles come out (90
            // per second for 1.8 s), under the cap of 200.
            var ps = CreateSystem(parent, "Vortex");
            var main = ps.main;
            main.duration = ChargeTime;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.95f, 0.03f, 0.07f), new Color(0.3f, 0.005f, 0.02f));
            main.maxParticles = 200;

            var emission = ps.emission;
            emission.rateOverTime = 90f;

            // A ring between the hands, laid flat
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.6f;
            shape.radiusThickness = 0.15f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            // Climbing, turning in all of this - the drain
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = 0f;
            vel.y = new ParticleSystem.MinMaxCurve(1.4f);
            vel.z = 0f;
            vel.orbitalX = 0f;
            vel.orbitalY = 2.5f;
            vel.orbitalZ = 0f;
            vel.radial = -0.9f;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = Fade(
                new Color(1f, 0.05f, 0.08f),
                new Color(0.15f, 0f, 0.01f));

            ps.Play();
        }

        /// <summary>The beam itself, a fast burst along the vertical - long along its own length, so it reads as a beam and not a sphere.</summary>
        private static void CreateColumn(Transform parent)
        {
            var ps = CreateSystem(parent, "Column");
            // turn the cone's axis upright
            ps.transform.localRotation = Quaternion.Euler(-90f, 0, 0);

            var main = ps.main;
            main.duration = 0.3f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 11f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.04f, 0.08f), new Color(0.45f, 0.01f, 0.03f));
            main.gravityModifier = 0.6f;
            main.maxParticles = 160;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // There is no steady emission, only a single burst of 120 at the start.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 120) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.4f;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = Fade(
                new Color(1f, 0.06f, 0.1f),
                new Color(0.25f, 0.003f, 0.015f));

            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode lengthens each particle along its motion, by 2.5 times its size plus a
            // share of its speed.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 2.5f;
            renderer.velocityScale = 0.05f;

            ps.Play();
        }

        /// <summary>The ring that rides out along the ground the instant the column strikes.</summary>
        private static void CreateShockwave(Transform parent)
        {
            var ps = CreateSystem(parent, "Shockwave");
            var main = ps.main;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(7f, 9f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            // Each particle gets a random rotation over a full turn in radians.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.85f, 0.02f, 0.06f, 0.7f), new Color(0.35f, 0.005f, 0.03f, 0.5f));
            main.maxParticles = 120;

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 90) });

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f;
            shape.radiusThickness = 0f;
            shape.rotation = new Vector3(90f, 0f, 0f);   // lie flat on the ground

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle grows from 0.6 to 2 times its size over its life while moving outward
            // at 7 to 9 units per second.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2f));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            color.color = Fade(
                new Color(0.9f, 0.03f, 0.07f),
                new Color(0.2f, 0f, 0.01f));

            ps.Play();
        }

        /// <summary>
        /// Builds an empty particle system under the parent, using the shared blood material. It is
        /// stopped and cleared before the main module is edited, because Unity refuses a duration
        /// change on a playing system. It plays once, does not start by itself, and simulates in
        /// local space so the particles move with the player.
        /// </summary>
        private static ParticleSystem CreateSystem(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = BloodSplashEffect.GetMaterial();
            return ps;
        }

        /// <summary>Color held through the middle of a particle's life, faded at both ends.</summary>
        private static Gradient Fade(Color start, Color end)
        {
            // Color blends from start to end. Alpha rises from 0 to full by 10% of the life, eases
            // to 0.8 by 60%, and reaches 0 at the end.
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.1f),
                    new GradientAlphaKey(0.8f, 0.6f),
                    new GradientAlphaKey(0f, 1f),
                });
            return gradient;
        }
    }
}
