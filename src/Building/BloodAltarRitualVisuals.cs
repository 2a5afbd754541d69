/*
 * Draws the blood altar ritual storm under one root object: two rotating rings, three lightning
 * bolts each with a branch, an expanding shockwave and rising embers. The caller constructs it
 * with the current elapsed time, calls Update every frame, and calls Destroy to remove the root
 * and all its children. Negative elapsed is the preparation phase, when only the embers move.
 * Update returns the current peak bolt strength, and the thunder sound plays at most once per
 * instance.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using Vampirizm.Abilities;
using Vampirizm.Configuration;
using Vampirizm.Visuals;

namespace Vampirizm.Building
{
    internal sealed class BloodAltarRitualVisuals
    {
        private readonly GameObject _root;
        private readonly LineRenderer[] _rings = new LineRenderer[2];
        private readonly LineRenderer[] _bolts = new LineRenderer[3];
        private readonly LineRenderer[] _branches = new LineRenderer[3];
        private readonly LineRenderer _shockwave;
        private readonly ParticleSystem _sparks;
        /// <summary>
        /// A per-ritual offset in [0, 9.99] that shifts ring rotation, bolt angles and jitter, so
        /// different rituals look different.
        /// </summary>
        private readonly float _seed;
        /// <summary>
        /// Set once thunder has played or its moment has passed.
        /// </summary>
        private bool _thunder;
        private const float BoltLifetime = 0.32f;

        internal BloodAltarRitualVisuals(Vector3 anchor, string ritualId, float elapsed, AltarRitualConfig ritual)
        {
            _root = new GameObject("VampirizmAltarStorm");
            _root.transform.position = anchor;
            uint hash = 17u;
            foreach (char character in ritualId) hash = hash * 31u + character;
            // Example: ritual id "A" gives 17*31+65 = 592, so the seed is 5.92; the uint
            // arithmetic wraps on long ids.
            _seed = (hash % 1000u) * 0.01f;
            // A visual created after the final bolt window has ended starts with thunder already
            // spent, so joining late plays no sound.
            _thunder = elapsed > ritual.StrikeAt + BoltLifetime;

            Material material = BloodRageActivationEffect.SmokeMaterial(BloodSplashEffect.GetMaterial());
            for (int i = 0; i < _rings.Length; i++) _rings[i] = CreateLine("Blood circle " + i, material, true);
            for (int i = 0; i < _bolts.Length; i++)
            {
                _bolts[i] = CreateLine("Lightning " + i, material, false);
                _branches[i] = CreateLine("Lightning branch " + i, material, false);
            }
            _shockwave = CreateLine("Sacrifice shockwave", material, true);
            _sparks = CreateSparks(material, elapsed < 0f);
        }

        internal float Update(float elapsed, AltarRitualConfig ritual, Vector3 chest, float rise, float fall)
        {
            bool preparing = elapsed < 0f;
            ParticleSystem.EmissionModule emission = _sparks.emission;
            // Preparation emits a steady 50 per second; afterwards the rate runs from 18 at rise 0
            // to 60 at rise 1, scaled down to zero as fall reaches 1.
            emission.rateOverTime = preparing ? 50f : (18f + rise * 42f) * (1f - fall);
            // Called every frame so the ember motion switches when preparation ends.
            SetSparkMotion(_sparks, preparing);
            if (preparing)
            {
                return 0f;
            }
            // The rings fade in over ChargeSeconds and fade out with fall.
            float charge = Mathf.Clamp01(elapsed / ritual.ChargeSeconds) * (1f - fall);
            for (int i = 0; i < _rings.Length; i++)
            {
                float rotation = elapsed * (i == 0 ? 0.7f : -0.5f) + _seed;
                DrawRing(_rings[i], 1.25f + i * 0.38f, rotation, 0.08f + i * 0.025f,
                    new Color(1.5f, 0.025f, 0.12f, charge * (0.55f + rise * 0.25f)), 0.035f + rise * 0.025f, true);
            }

            // The lines use local space, so the chest target is made relative to the root.
            Vector3 localChest = chest - _root.transform.position;
            float strength = 0f;
            for (int i = 0; i < _bolts.Length; i++)
            {
                // Before the strike, bolts 0, 1 and 2 flash once at 42%, 65% and 88% of StrikeAt;
                // with StrikeAt 4 that is 1.68, 2.6 and 3.52 seconds.
                float strikeTime = ritual.StrikeAt * (0.42f + i * 0.23f);
                float age = elapsed - strikeTime;
                bool final = elapsed >= ritual.StrikeAt;
                // From StrikeAt on, all three bolts strike again from high above the chest, 0.065
                // seconds apart.
                if (final) age = elapsed - ritual.StrikeAt - i * 0.065f;
                // Alpha falls linearly from 1 to 0 over BoltLifetime; outside that window the bolt
                // and its branch are hidden.
                float alpha = age >= 0f && age < BoltLifetime ? 1f - age / BoltLifetime : 0f;
                _bolts[i].enabled = _branches[i].enabled = alpha > 0f;
                if (alpha <= 0f) continue;
                float flicker = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Mathf.Floor(age * 30f) * 7.1f + i));
                alpha *= flicker;
                float angle = _seed + i * Mathf.PI * 2f / 3f;
                Vector3 start = final
                    ? localChest + new Vector3(Mathf.Cos(angle) * 2f, 6f + i, Mathf.Sin(angle) * 2f)
                    : new Vector3(Mathf.Cos(angle) * 1.1f, 1f, Mathf.Sin(angle) * 1.1f);
                DrawBolt(_bolts[i], start, localChest, i, age, alpha, final ? 0.07f : 0.035f);
                // Index 5 exists because bolts have 13 points; the branch forks there toward a
                // point three quarters along the bolt, pushed outward.
                Vector3 branchStart = _bolts[i].GetPosition(5);
                Vector3 branchEnd = Vector3.Lerp(start, localChest, 0.75f) +
                                    new Vector3(Mathf.Cos(angle), 0.4f, Mathf.Sin(angle));
                DrawBolt(_branches[i], branchStart, branchEnd, i + 4, age, alpha * 0.65f,
                    final ? 0.035f : 0.018f);
                // Final bolts weigh 9 per unit of alpha and earlier ones 2, so the returned
                // strength peaks near 9 on the strike.
                strength = Mathf.Max(strength, alpha * (final ? 9f : 2f));
            }

            float shockAge = elapsed - ritual.StrikeAt;
            // The shockwave grows from radius 0.35 to 4 over 0.65 seconds while its alpha and
            // width fade to zero.
            _shockwave.enabled = shockAge >= 0f && shockAge < 0.65f;
            if (_shockwave.enabled)
            {
                float t = shockAge / 0.65f;
                DrawRing(_shockwave, Mathf.Lerp(0.35f, 4f, t), 0f, 0.12f,
                    new Color(2f, 0.12f, 0.25f, 1f - t), 0.12f * (1f - t), false);
            }
            if (!_thunder && shockAge >= 0f)
            {
                _thunder = true;
                // Thunder is marked spent on the first frame at or after StrikeAt, but plays only
                // if that frame is still inside the bolt window, so a long frame gap skips it.
                if (shockAge < BoltLifetime) EffectSpawner.SpawnLocalSound("sfx_staffthunderblood_thunder", _root.transform.position, 0.65f, null);
            }
            return strength;
        }

        internal void Destroy() => UnityEngine.Object.Destroy(_root);

        private LineRenderer CreateLine(string name, Material material, bool loop)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(_root.transform, false);
            LineRenderer line = gameObject.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            line.useWorldSpace = false;
            line.loop = loop;
            // Rings get 96 points for a smooth circle; bolts get 13 points for jitter.
            line.positionCount = loop ? 96 : 13;
            line.enabled = false;
            line.generateLightingData = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.textureMode = LineTextureMode.Stretch;
            return line;
        }

        private static void DrawRing(LineRenderer line, float radius, float rotation, float height, Color color,
            float width, bool rippled)
        {
            line.enabled = color.a > 0.001f;
            line.startColor = line.endColor = color;
            line.startWidth = line.endWidth = width;
            for (int i = 0; i < line.positionCount; i++)
            {
                float angle = i * Mathf.PI * 2f / line.positionCount;
                // Rippled rings gain 12 bumps of 0.065 that drift with rotation.
                float current = radius + (rippled ? 0.065f * Mathf.Sin(angle * 12f + rotation * 3f) : 0f);
                line.SetPosition(i, new Vector3(Mathf.Cos(angle + rotation) * current, height,
                    Mathf.Sin(angle + rotation) * current));
            }
        }

        private void DrawBolt(LineRenderer line, Vector3 start, Vector3 end, int index, float age, float strength,
            float width)
        {
            // Floor(age*30) makes the bolt shape jump 30 times a second instead of sliding; the
            // seed and index keep the bolts apart.
            float phase = Mathf.Floor(age * 30f) + _seed + index * 13f;
            line.startColor = new Color(1.5f, 0.025f, 0.15f, strength);
            line.endColor = new Color(3f, 1.1f, 1.5f, strength);
            line.startWidth = width * strength;
            line.endWidth = width * strength * 0.4f;
            for (int i = 0; i < line.positionCount; i++)
            {
                float t = i / (float)(line.positionCount - 1);
                // The jitter is zero at t=0, near zero at t=1 and largest (0.35) mid-bolt, so the
                // bolt stays pinned to its ends.
                float envelope = Mathf.Sin(t * Mathf.PI) * 0.35f;
                Vector3 jitter = new Vector3(Mathf.Sin(phase + i * 4.7f),
                    Mathf.Sin(phase * 1.3f + i * 8.1f), Mathf.Cos(phase + i * 5.3f)) * envelope;
                line.SetPosition(i, Vector3.Lerp(start, end, t) + jitter);
            }
        }

        private ParticleSystem CreateSparks(Material material, bool preparing)
        {
            GameObject gameObject = new GameObject("Rising ritual embers");
            gameObject.transform.SetParent(_root.transform, false);
            gameObject.transform.localPosition = Vector3.up * 0.15f;
            ParticleSystem particles = gameObject.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured; Play at the end starts it
            // with the finished settings.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.065f);
            main.startColor = new Color(2f, 0.04f, 0.12f);
            main.maxParticles = 96;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Rotated 90 degrees on x so the emission circle lies flat around the altar.
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.radius = 1.4f;
            shape.radiusThickness = 0.15f;
            SetSparkMotion(particles, preparing);
            // Particles fade in over the first 15% of their life and fade out by its end.
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[]
            {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
            }, new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f)
            });
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = gameObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
            return particles;
        }

        private static void SetSparkMotion(ParticleSystem particles, bool preparing)
        {
            var velocity = particles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.x = 0f;
            // Preparation gives a slow rise with a fast orbit; the ritual gives a faster rise, a
            // slower orbit and a pull toward the centre.
            velocity.y = preparing ? 0.1f : 1.8f;
            velocity.z = 0f;
            velocity.orbitalX = 0f;
            velocity.orbitalY = preparing ? 5f : 2f;
            velocity.orbitalZ = 0f;
            velocity.radial = preparing ? 0f : -0.65f;
        }
    }
}
