/*
 * Plays a single short burst of dark smoke particles at a given spot using the shared smoke
 * material. It does nothing when no material is available.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Vampirizm.Abilities;

/// Transformation-only dark dust. It uses a small one-shot particle burst so
/// bat flight does not allocate per-frame trail clouds.
internal static class BatTransformationEffect
{
    internal static void Play(Vector3 position)
    {
        var material = SmokeParticleMaterial.GetMaterial();
        if (material == null) return;

        var effectObject = new GameObject("VampirizmBatTransformation");
        effectObject.transform.position = position + Vector3.up * 0.8f;
        var particles = effectObject.AddComponent<ParticleSystem>();
        // A newly added ParticleSystem may already be playing, and Unity does not allow its
        // duration to be changed while it plays, so it is stopped and cleared first.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = particles.main;
        main.duration = 0.2f;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.10f, 1.70f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.70f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.85f, 1.35f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.22f, 0.17f, 0.27f, 0.24f),
            new Color(0.34f, 0.23f, 0.29f, 0.32f));
        // A small negative gravity makes the smoke drift slowly upward.
        main.gravityModifier = -0.025f;
        main.maxParticles = 18;

        var emission = particles.emission;
        emission.rateOverTime = 0f;
        // All 18 particles are emitted at once at time zero, matching the particle cap.
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 18) });

        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.55f;

        var size = particles.sizeOverLifetime;
        size.enabled = true;
        // Each particle grows from 0.6 to 2 times its start size over its lifetime.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2f));

        var gradient = new Gradient();
        // Alpha fades in by 12% of each particle's lifetime, is at half by the midpoint and
        // reaches zero at the end.
        gradient.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.12f),
                new GradientAlphaKey(0.5f, 0.50f),
                new GradientAlphaKey(0f, 1f)
            });
        var color = particles.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(gradient);

        var renderer = effectObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        particles.Play();
        // The object is destroyed after 2 s. This covers the 0.2 s emission plus the longest
        // lifetime of 1.7 s.
        UnityEngine.Object.Destroy(effectObject, 2f);
    }
}
