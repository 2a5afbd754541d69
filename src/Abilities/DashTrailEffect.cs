/*
 * Builds a world-space particle system under a parent transform, with its built-in emission turned
 * off, and attaches a DashTrailEmitter that drops particles along the path the holder travels,
 * spaced by distance rather than time. Play creates and configures both and returns the particle
 * system. That handle is what Step and Stop take later. The emitter either steps itself in each
 * LateUpdate or, when manual, waits for the caller to call Step after moving the transform. Stop
 * disables the emitter, stops emission, detaches the holder into the world so the last particles
 * fade in place, and destroys it shortly after their lifetime. Between steps the emitter keeps the
 * previous position and a leftover distance, so the gaps stay even across frames.
 */
using UnityEngine;

namespace Vampirizm.Abilities
{
    /// Billboard spray of blood around the player.
    internal static class DashTrailEffect
    {
        /// <summary>
        /// Particle lifetime in seconds. It is also the upper start-size factor and sets the
        /// destroy delay in Stop.
        /// </summary>
        private const float Lifetime = 0.22f;

        internal static ParticleSystem Play(Transform player)
        {
            // With these defaults the holder sits 0.8 up, sizes scale by 0.8, and 10 particles per
            // metre give 0.1 m spacing. The tint is a low-alpha dark red, in billboard mode and
            // self-stepping.
            return Play(player, Vector3.up * 0.8f, 0.8f, 10f, new Color(0.5f, 0.015f, 0.035f, 0.1f),
                false, false);
        }

        /// Billboard spray by default; `stretch` renders velocity-aligned streaks so a constant
        /// emission reads as a drawn-out trail. `manual` leaves emission to the caller through
        /// Step().
        internal static ParticleSystem Play(Transform parent, Vector3 localOffset, float scale, float perMetre,
            Color tint, bool stretch, bool manual)
        {
            Material material = BloodSplashEffect.GetMaterial();
            // Returns null when the shared material or the parent is missing. Step and Stop both
            // accept a null handle.
            if (material == null || parent == null)
            {
                return null;
            }
            GameObject holder = new GameObject("VampirizmDashTrail");
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = localOffset;
            holder.transform.localScale = Vector3.one;

            ParticleSystem particles = holder.AddComponent<ParticleSystem>();
            // Stops and clears the new system before it is configured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation space keeps emitted particles where they were dropped instead of
            // dragging them with the parent, which is what leaves a trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.startLifetime = Lifetime;
            main.startSpeed = 0f;
            // The size range is 0.12×scale to Lifetime×scale: with scale 0.8 that is 0.096 to
            // 0.176. The emitter draws its own sizes from the same bounds.
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f * scale, Lifetime * scale);
            main.startColor = tint;
            main.maxParticles = 512;
            main.gravityModifier = 0f;

            ParticleSystem.EmissionModule emission = particles.emission;
            // Built-in emission is off, so particles come only from the emitter's Emit calls.
            emission.enabled = false;

            ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            // The white colour keys leave the tint unchanged, while alpha goes from 1 to 0.7 at
            // mid-life and to 0 at the end.
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(fade);

            ParticleSystem.SizeOverLifetimeModule grow = particles.sizeOverLifetime;
            grow.enabled = true;
            // Size shrinks linearly over a particle's life to half in stretch mode, or a quarter
            // as billboards.
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, stretch ? 0.5f : 0.25f));

            ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            if (stretch)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                // With velocityScale 0 the streak length comes from lengthScale against particle
                // size, not from speed. The emitter's small velocity only orients the streak.
                renderer.lengthScale = 3f;
                renderer.velocityScale = 0f;
            }
            else
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }

            // The system must be playing for emitted particles to simulate, even with emission
            // disabled.
            particles.Play();
            DashTrailEmitter emitter = holder.AddComponent<DashTrailEmitter>();
            emitter.Particles = particles;
            // perMetre is floored at 1, so spacing is at most 1 m and zero or negative input can't
            // divide by zero. For example, 10 per metre gives 0.1 m.
            emitter.Spacing = 1f / Mathf.Max(1f, perMetre);
            emitter.MinSize = 0.12f * scale;
            emitter.MaxSize = Lifetime * scale;
            emitter.Tint = tint;
            emitter.Lifetime = Lifetime;
            emitter.Stretch = stretch;
            emitter.Manual = manual;
            return particles;
        }

        /// Distributes an already-placed manual emitter's path now; call right after moving
        /// its transform.
        internal static void Step(ParticleSystem particles)
        {
            if (particles == null)
            {
                return;
            }
            // Forwards to the emitter on the same GameObject. Nothing happens if there is none.
            DashTrailEmitter emitter = particles.GetComponent<DashTrailEmitter>();
            if (emitter != null)
            {
                emitter.Step();
            }
        }

        /// Stops a trail emitter, lets the remaining puffs fade, then destroys it.
        internal static void Stop(ParticleSystem particles)
        {
            if (particles == null)
            {
                return;
            }
            DashTrailEmitter emitter = particles.GetComponent<DashTrailEmitter>();
            if (emitter != null)
            {
                // A disabled emitter returns early from Step and gets no LateUpdate, so no new
                // particles appear.
                emitter.enabled = false;
            }
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            // Detaching while keeping the world pose stops the holder from moving with the old
            // parent during the fade.
            particles.transform.SetParent(null, true);
            // Destroyed 0.1 s after one particle lifetime, so the last emitted particles finish
            // fading first.
            UnityEngine.Object.Destroy(particles.gameObject, Lifetime + 0.1f);
        }
    }

    /// Streams distance-based trail particles at the transform's positions.
    internal sealed class DashTrailEmitter : MonoBehaviour
    {
        /// <summary>
        /// Caps particles per Step, so a long move at small spacing can't flood the 512-particle
        /// system.
        /// </summary>
        private const int MaxEmitPerStep = 64;

        internal ParticleSystem Particles;
        /// <summary>
        /// These defaults are overwritten by Play.
        /// </summary>
        internal float Spacing = 0.1f;
        internal float MinSize = 0.1f;
        internal float MaxSize = 0.2f;
        internal float Lifetime = 0.22f;
        internal Color Tint = Color.red;
        internal bool Stretch;
        /// Emission driven externally via Step().
        internal bool Manual;
        /// <summary>
        /// _last is the position at the previous step and _hasLast says whether it is set. _carry
        /// is the distance covered since the last emitted particle, kept below Spacing.
        /// </summary>
        private Vector3 _last;
        private bool _hasLast;
        private float _carry;

        private void OnEnable()
        {
            // Re-enabling starts a fresh path, so the stretch moved while disabled isn't filled
            // in.
            _hasLast = false;
            _carry = 0f;
        }

        private void LateUpdate()
        {
            if (!Manual)
            {
                // Manual emitters emit only when the caller invokes Step.
                Step();
            }
        }

        internal void Step()
        {
            if (!enabled || Particles == null)
            {
                return;
            }
            Vector3 current = transform.position;
            // The first step only records the position and emits nothing.
            if (!_hasLast)
            {
                _last = current;
                _hasLast = true;
                return;
            }
            Vector3 delta = current - _last;
            float distance = delta.magnitude;
            if (distance > 3f)
            {
                // A teleport or warp: don't paint a line across the move.
                _last = current;
                _carry = 0f;
                return;
            }
            // Tiny moves return without updating _last, so slow motion accumulates over several
            // steps until it passes the threshold.
            if (distance < 0.0005f)
            {
                return;
            }
            Vector3 direction = delta / distance;
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                startLifetime = Lifetime,
                startColor = Tint,
            };
            if (Stretch)
            {
                // Velocity is set only for streaks, which it orients. Billboards stay still.
                emit.velocity = direction * 0.2f;
            }
            int count = 0;
            // Emitted by arc length so the trail keeps even gaps, capped per step.
            for (float offset = Spacing - _carry; offset <= distance && count < MaxEmitPerStep; count++)
            {
                emit.position = _last + direction * offset;
                emit.startSize = UnityEngine.Random.Range(MinSize, MaxSize);
                if (!Stretch)
                {
                    // Random rotation is applied only to billboards, since stretched particles
                    // align with their velocity.
                    emit.rotation = UnityEngine.Random.Range(0f, 360f);
                }
                Particles.Emit(emit, 1);
                offset += Spacing;
            }
            // Example with Spacing 0.1, carry 0.04 and distance 0.25: offsets are 0.06 and 0.16,
            // then 0.26 exceeds the distance. Two particles are emitted, the new carry is 0.29 %
            // 0.1 = 0.09, and the next step starts at 0.01. When the cap cuts a step short, the
            // carry still comes from the full distance.
            _carry = (_carry + distance) % Spacing;
            _last = current;
        }
    }
}
