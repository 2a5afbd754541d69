/*
 * Produces blood particle effects in three ways. Play and PlayRitual each build a fresh pair of
 * one-shot systems (streaking droplets and a soft mist) under a temporary root, fire them and let
 * Unity destroy the root two seconds later. PlayRage builds its droplet, haze and flesh-fragment
 * systems once under a persistent root, then for each hit moves that root and emits particles by
 * hand. CreateSystem gives every system the same material from GetMaterial. GetMaterial copies a
 * particle material from a game prefab, falls back to a built-in shader, and caches the outcome,
 * including a failed lookup.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Abilities;

internal static class BloodSplashEffect
{
    /// <summary>
    /// Shared by every system that CreateSystem makes. It stays null if neither a prefab material
    /// nor the fallback shader could be used.
    /// </summary>
    private static Material _material;
    /// <summary>
    /// Set on the first GetMaterial call, so a failed lookup is neither retried nor logged again on
    /// later calls.
    /// </summary>
    private static bool _materialResolved;
    /// <summary>
    /// Root of the reusable claw-impact systems. The three system fields below are its children and
    /// are assigned together when it is built.
    /// </summary>
    private static Transform _cuts;
    private static ParticleSystem _jets;
    private static ParticleSystem _haze;
    private static ParticleSystem _fragments;
    /// <summary>
    /// Built once by PrepareFragments and shared by every fragment particle.
    /// </summary>
    private static Mesh _shard;
    /// <summary>
    /// Stays null when the Standard shader is unavailable; the fragments then keep the shared
    /// droplet material.
    /// </summary>
    private static Material _flesh;

    /// <summary>
    /// Tried in this order. The first prefab that yields a usable particle material wins.
    /// </summary>
    private static readonly string[] SourcePrefabs =
    {
        "vfx_BloodHit",
        "vfx_player_hit"
    };

    /// <summary>
    /// direction orients the droplet cone, which sprays along the root's local forward axis.
    /// </summary>
    internal static void Play(Vector3 position, Quaternion direction)
    {
        GameObject root = new("VampirizmBloodSplash");
        root.transform.SetPositionAndRotation(position, direction);
        CreateDroplets(root.transform);
        CreateMist(root.transform);
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>())
            particles.Play();
        // The root is removed after two seconds, which is longer than the 0.6 s maximum particle
        // lifetime. The root and its child systems are never reused.
        Object.Destroy(root, 2f);
    }

    /// <summary>
    /// No rotation is applied, so the cone stays world-aligned. The sphere shape set below makes
    /// the spray radiate evenly in all directions instead.
    /// </summary>
    internal static void PlayRitual(Vector3 position)
    {
        GameObject root = new("VampirizmRageBloodSplash");
        root.transform.position = position;
        CreateDroplets(root.transform);
        CreateMist(root.transform);
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>())
        {
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            var main = particles.main;
            main.startSpeedMultiplier *= 2.5f;
            main.startSizeMultiplier *= 1.8f;
            // The cap rises from 12 and 4 so the larger burst below fits in each system. Each
            // system emits 18 to 28 particles, up to the 48 cap.
            main.maxParticles = 48;
            particles.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)18, (short)28) });
            particles.Play();
        }
        Object.Destroy(root, 2f);
    }

    // The claw impact systems are created once and reused; each hit re-aims
    // them along the cut and emits a burst.
    internal static void PlayRage(Vector3 position, Vector3 cut, bool heavy)
    {
        // Unity treats a destroyed object as null, so the whole set is rebuilt if the root has
        // been destroyed.
        if (_cuts == null)
        {
            _cuts = new GameObject("Vampirizm claw impacts").transform;
            _jets = CreateDroplets(_cuts);
            _haze = CreateMist(_cuts);
            _fragments = CreateSystem(_cuts, "Torn flesh");

            // Arguments are cone angle, speed range, size range, lifetime, gravity and particle
            // cap. For example, the jets live 0.266 to 0.38 s.
            ConfigureCut(_jets, 24f, 4f, 8.5f, 0.045f, 0.11f, 0.38f, 1.4f, 256);
            // Color over lifetime multiplies the red start color. A white start keeps the
            // droplets' own red, and full alpha is held until 65% of their life.
            var color = _jets.colorOverLifetime;
            color.color = new ParticleSystem.MinMaxGradient(Fade(Color.white, new Color(0.65f, 0.3f, 0.32f), 1f));
            ConfigureCut(_haze, 55f, 0.7f, 2.6f, 0.14f, 0.3f, 0.28f, 0.2f, 80);
            ConfigureCut(_fragments, 36f, 2.4f, 5.8f, 0.07f, 0.17f, 0.76f, 1.25f, 96);
            PrepareFragments(_fragments);
        }

        // The cut is tilted slightly upward. For example, a cut of (1,0,0) becomes (1,0.18,0),
        // normalized to about (0.98,0.18,0).
        Vector3 forward = (cut.normalized + Vector3.up * 0.18f).normalized;
        // The cone shapes point along local +Z, so this rotation aims every spray along the tilted
        // cut.
        _cuts.SetPositionAndRotation(position, Quaternion.FromToRotation(Vector3.forward, forward));

        // With applyShapeToPosition, each emitted particle gets its start position and direction
        // from the cone, just as automatic emission would. Because the systems simulate in world
        // space, moving the root for the next hit leaves earlier particles in place.
        ParticleSystem.EmitParams emit = new() { applyShapeToPosition = true };
        _jets.Emit(emit, heavy ? 38 : 18);
        _haze.Emit(emit, heavy ? 11 : 5);
        _fragments.Emit(emit, heavy ? 9 : 3);
    }

    /// <summary>
    /// Turns a one-shot system into a manually fed one. Automatic emission, including any bursts
    /// set earlier, is switched off. The system loops and keeps playing so that particles from Emit
    /// keep being simulated.
    /// </summary>
    private static void ConfigureCut(ParticleSystem particles, float angle,
        float slow, float fast, float small, float large, float life,
        float gravity, int capacity)
    {
        var main = particles.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(slow, fast);
        main.startSize = new ParticleSystem.MinMaxCurve(small, large);
        main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
        main.gravityModifier = gravity;
        main.maxParticles = capacity;

        var shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.045f;
        shape.angle = angle;

        var emission = particles.emission;
        emission.enabled = false;
        main.loop = true;
        particles.Play(false);
    }

    /// <summary>
    /// Renders this system's particles as small lit meshes that spin, shrink away near the end of
    /// their life and collide with the world.
    /// </summary>
    private static void PrepareFragments(ParticleSystem particles)
    {
        if (_shard == null)
        {
            _shard = new Mesh { name = "Torn muscle sliver" };
            // Four ring vertices (0 to 3) joined to two apexes (4 in front, 5 behind) give an
            // eight-faced double pyramid.
            _shard.vertices = new[]
            {
                new Vector3(-0.12f, 0.86f, 0.08f), new Vector3(0.37f, 0.14f, 0.03f),
                new Vector3(0.03f, -0.67f, -0.08f), new Vector3(-0.31f, -0.19f, 0.09f),
                new Vector3(0.06f, 0.06f, 0.29f), new Vector3(-0.08f, 0.18f, -0.24f)
            };
            _shard.triangles = new[]
            {
                0, 4, 1, 1, 4, 2, 2, 4, 3, 3, 4, 0,
                0, 1, 5, 1, 2, 5, 2, 3, 5, 3, 0, 5
            };
            _shard.RecalculateNormals();
            _shard.RecalculateBounds();
        }

        ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Mesh;
        renderer.mesh = _shard;
        Shader standard = Shader.Find("Standard");
        // The material is created only once, and only when Standard is found and supported.
        if (_flesh == null && standard != null && standard.isSupported)
        {
            _flesh = new Material(standard) { name = "Wet flesh", color = new Color(0.44f, 0.028f, 0.045f) };
            _flesh.SetFloat("_Glossiness", 0.78f);
        }

        if (_flesh != null)
            renderer.sharedMaterial = _flesh;

        var rotation = particles.rotationOverLifetime;
        rotation.enabled = true;
        // Each particle spins at a random rate between -11 and 11 around its z axis.
        rotation.z = new ParticleSystem.MinMaxCurve(-11f, 11f);
        var size = particles.sizeOverLifetime;
        size.enabled = true;
        // The curve starts at time 0.65, so fragments stay full size until 65% of their life and
        // then ease down to zero.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0.65f, 1f, 1f, 0f));

        var collision = particles.collision;
        collision.type = ParticleSystemCollisionType.World;
        // Only terrain, static and building layers stop the fragments. Low bounce and strong
        // dampening make them settle rather than skitter.
        collision.collidesWith = LayerMask.GetMask("terrain", "static_solid", "piece");
        collision.bounce = 0.12f;
        collision.dampen = 0.8f;
        collision.enabled = true;
    }

    /// <summary>
    /// Builds a one-shot burst of 4 to 8 red droplets sprayed in a 30° cone. The droplets fall
    /// under strong gravity and shrink to 55% size as they darken and fade.
    /// </summary>
    private static ParticleSystem CreateDroplets(Transform parent)
    {
        ParticleSystem droplets = CreateSystem(parent, "Droplets");
        var main = droplets.main;
        main.duration = 0.25f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.95f, 0.02f, 0.05f, 1f), new Color(0.5f, 0.006f, 0.02f, 1f));
        main.gravityModifier = 1.8f;
        main.maxParticles = 12;

        ParticleSystem.EmissionModule emission = droplets.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)4, (short)8) });

        ParticleSystem.ShapeModule shape = droplets.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 30f;
        shape.radius = 0.05f;

        ParticleSystem.SizeOverLifetimeModule size = droplets.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 1f, 1f, 0.55f));

        ParticleSystem.ColorOverLifetimeModule color = droplets.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(
            Fade(new Color(1f, 0.03f, 0.06f), new Color(0.3f, 0.004f, 0.015f), 0.95f));

        ParticleSystemRenderer renderer = droplets.GetComponent<ParticleSystemRenderer>();
        // Stretched along their motion: a bright linear streak, never a ball.
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        // The streak length is 1.8 times the particle size plus a tenth of its velocity, so faster
        // droplets draw longer streaks.
        renderer.lengthScale = 1.8f;
        renderer.velocityScale = 0.1f;
        return droplets;
    }

    /// <summary>
    /// Builds a one-shot puff of 1 to 3 translucent red billboards. They spawn in a small sphere
    /// with random rotation and grow from 0.6 to 1.6 times their size while fading.
    /// </summary>
    private static ParticleSystem CreateMist(Transform parent)
    {
        ParticleSystem mist = CreateSystem(parent, "Mist");
        var main = mist.main;
        main.duration = 0.2f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.75f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
        // Start rotation is in radians, so this range covers a full turn.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.75f, 0.015f, 0.04f, 0.35f), new Color(0.35f, 0.004f, 0.02f, 0.25f));
        main.gravityModifier = 0.25f;
        main.maxParticles = 4;

        ParticleSystem.EmissionModule emission = mist.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)1, (short)3) });

        ParticleSystem.ShapeModule shape = mist.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.08f;

        ParticleSystem.SizeOverLifetimeModule size = mist.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.6f));

        ParticleSystem.ColorOverLifetimeModule color = mist.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(
            Fade(new Color(0.8f, 0.02f, 0.05f), new Color(0.25f, 0.003f, 0.012f), 0.6f));

        ParticleSystemRenderer renderer = mist.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        return mist;
    }

    /// <summary>
    /// Creates a child object under parent that holds a stopped, non-looping particle system, ready
    /// to be configured and started by the caller.
    /// </summary>
    private static ParticleSystem CreateSystem(Transform parent, string name)
    {
        GameObject owner = new(name);
        owner.transform.SetParent(parent, false);
        ParticleSystem particles = owner.AddComponent<ParticleSystem>();
        // The system is stopped and cleared before the callers change main.duration, which Unity
        // does not allow while a system is playing.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        // World simulation lets particles stay where they were emitted when the parent later
        // moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        owner.GetComponent<ParticleSystemRenderer>().sharedMaterial = GetMaterial();
        return particles;
    }

    /// <summary>
    /// Blends start to end in color. Alpha runs from 1 to holdAlpha at 65% of lifetime and then to
    /// 0; for example, with 0.6 it drops to 0.6 by 65% and vanishes at the end.
    /// </summary>
    private static Gradient Fade(Color start, Color end, float holdAlpha)
    {
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
            new[]
            {
                new GradientAlphaKey(1f, 0f), new GradientAlphaKey(holdAlpha, 0.65f),
                new GradientAlphaKey(0f, 1f)
            });
        return gradient;
    }

    internal static Material GetMaterial()
    {
        // A cached material, or an earlier resolution attempt, returns at once. After a failure
        // this returns null.
        if (_material != null || _materialResolved)
            return _material;
        _materialResolved = true;

        // Use a vanilla particle material that is available at runtime.
        Material source = null;
        foreach (string prefab in SourcePrefabs)
        {
            source = FindParticleMaterial(prefab);
            if (source != null)
                break;
        }

        if (source != null)
        {
            // A copy is made, so renaming it leaves the prefab's own material untouched.
            _material = new Material(source)
            {
                name = "Vampirizm blood droplets"
            };
        }
        else
        {
            // Last-resort fallback if no vanilla material resolves.
            Shader shader = Shader.Find("Sprites/Default");
            // If this shader is also unusable, the material stays null and the caller's renderer
            // gets no material.
            if (shader != null && shader.isSupported)
            {
                _material = new Material(shader)
                {
                    name = "Vampirizm blood droplets"
                };
            }
        }

        if (_material != null)
        {
            Plugin.LogInfo("Blood splash material ready: " +
                (source != null ? source.name : "fallback") + ", shader=" +
                _material.shader.name);
        }
        else
        {
            Plugin.Warn("Blood splash material unavailable: no vanilla particle " +
                "material or supported fallback shader.");
        }

        return _material;
    }

    /// <summary>
    /// Returns the first material on the named prefab's particle renderers, inactive children
    /// included, that has a supported shader and no "slime" in its name. Returns null if the prefab
    /// is absent or nothing qualifies.
    /// </summary>
    private static Material FindParticleMaterial(string prefabName)
    {
        GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab == null)
            return null;

        foreach (ParticleSystemRenderer renderer in
            prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            Material candidate = renderer.sharedMaterial;
            if (candidate == null || candidate.shader == null ||
                !candidate.shader.isSupported)
            {
                continue;
            }
            if (candidate.name.IndexOf("slime", System.StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            return candidate;
        }

        return null;
    }
}
