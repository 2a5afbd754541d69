/*
 * Builds the altar's ambience as children of the given prefab: an inactive root holding four
 * particle layers and a red point light, switched on only once everything is set. Each layer
 * copies a particle material from a vanilla prefab and skips itself, with a warning, when that
 * copy fails, so the altar can end up with fewer layers but never a half-configured one.
 * CreateSystem supplies the shared base settings. Each layer then overrides lifetime, size,
 * colour, rate and shape, and the Set helpers add drift, fade, growth and noise.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace Vampirizm.Building;

// Ambient particle and light effects around the blood altar.
internal static class BloodAltarEffects
{
    internal static void Build(GameObject prefab)
    {
        // No effects without a graphics device.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }

        // The root copies the prefab's layer and is parented without keeping world position, so
        // every offset given below is relative to the altar's origin.
        var effectsRoot = new GameObject("blood_altar_ambience") { layer = prefab.layer };
        effectsRoot.transform.SetParent(prefab.transform, false);
        // The systems are prewarmed. They remain hidden until every parameter
        // below has been applied.
        effectsRoot.SetActive(false);
        CreateDarkWisps(effectsRoot.transform);
        CreateRedHaze(effectsRoot.transform);
        CreateBloodDrops(effectsRoot.transform);
        CreateRedGlints(effectsRoot.transform);
        var lightObject = new GameObject("Crimson glow") { layer = prefab.layer };
        lightObject.transform.SetParent(effectsRoot.transform, false);
        // The light sits 1.05 above the root, just above the glint layer's origin at 1.02; with a
        // 2.4 range it reaches only that radius, and it casts no shadows.
        lightObject.transform.localPosition = new Vector3(0f, 1.05f, 0f);
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.035f, 0.06f);
        light.intensity = 1f;
        light.range = 2.4f;
        light.shadows = LightShadows.None;
        // Activating the root starts the systems, since CreateSystem set playOnAwake and prewarm,
        // so each layer appears already mid-loop instead of filling up from empty.
        effectsRoot.SetActive(true);
    }

    private static void CreateDarkWisps(Transform parent)
    {
        // A null material means the source prefab or material was missing or its shader is
        // unsupported; the whole layer is then left out.
        Material material = CopyMaterial("vfx_ghost_spawn", "wraith_smoke", "Blood altar dark wisps");
        if (material == null)
        {
            return;
        }
        ParticleSystem particles = CreateSystem(parent, "Dark base wisps", material, new Vector3(0f, 0.06f, 0f), 112);
        var main = particles.main;
        // An average of 1.85 s x 36/s fits under the particle cap.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.3f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.025f, 0.012f, 0.03f, 0.55f),
            new Color(0.09f, 0.025f, 0.045f, 0.7f));
        var emission = particles.emission;
        emission.rateOverTime = 36f;
        var shape = particles.shape;
        // A radiusThickness of 0.45 emits only from the outer band, between 0.62 × 0.55 ≈ 0.34 and
        // 0.62 from the centre, so wisps ring the base instead of filling it.
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = 0.62f;
        shape.radiusThickness = 0.45f;
        shape.rotation = new Vector3(90f, 0f, 0f);
        shape.scale = new Vector3(1f, 1.25f, 1f);
        // With startSpeed 0 from CreateSystem, drift and noise are the only motion: a 1.85 s wisp
        // rising at 0.05 to 0.12 per second climbs roughly 0.09 to 0.22.
        SetDrift(particles, 0.025f, 0.05f, 0.12f);
        // An end size of 1.5 means a 0.3 wisp grows from 0.195 (0.65 × 0.3) to 0.45 over its life.
        SetFadeAndGrowth(particles, 1.5f);
        SetNoise(particles, 0.07f);
    }

    private static void CreateRedHaze(Transform parent)
    {
        Material material = CopyMaterial("vfx_odin_despawn", "grave_fog", "Blood altar red haze");
        if (material == null)
        {
            return;
        }
        if (material.HasProperty("_EmisColor"))
        {
            // Low emission so the stone stays readable in the dark.
            material.SetColor("_EmisColor", new Color(0.16f, 0.006f, 0.012f, 0f));
        }
        // At 20 per second and a mean life of 1.9 s, about 38 particles are alive, under the limit
        // of 64.
        ParticleSystem particles = CreateSystem(parent, "Soft crimson haze", material, new Vector3(0f, 0.91f, 0f), 64);
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.34f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.65f, 0.012f, 0.035f, 0.25f),
            new Color(1f, 0.045f, 0.075f, 0.4f));
        var emission = particles.emission;
        emission.rateOverTime = 20f;
        // The box is only 0.05 tall, so haze spawns in a thin horizontal slab 0.91 above the root
        // and then rises by drift.
        SetBox(particles, new Vector3(0.8f, 0.05f, 1.05f));
        SetDrift(particles, 0.035f, 0.06f, 0.16f);
        SetFadeAndGrowth(particles, 1.6f);
        SetNoise(particles, 0.045f);
    }

    private static void CreateBloodDrops(Transform parent)
    {
        Material material = CopyMaterial("fx_bloodweapon_hit", "water_drop_noemissive", "Blood altar droplets");
        if (material == null)
        {
            return;
        }
        if (material.HasProperty("_EmisColor"))
        {
            material.SetColor("_EmisColor", new Color(0.08f, 0.002f, 0.005f, 0f));
        }
        // At 10 per second for a mean 2.05 s, about 20 drops are alive against a limit of 40.
        ParticleSystem particles = CreateSystem(parent, "Floating blood drops", material, new Vector3(0f, 0.89f, 0f), 40);
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.6f);
        // Per-axis start size replaces the uniform size, so a drop can be up to 0.055 tall but at
        // most 0.032 wide.
        main.startSize3D = true;
        // Elongated droplets without a start roll.
        main.startSizeX = new ParticleSystem.MinMaxCurve(0.018f, 0.032f);
        main.startSizeY = new ParticleSystem.MinMaxCurve(0.03f, 0.055f);
        main.startSizeZ = 0.025f;
        // A constant 0 overrides the random 0 to 2π start rotation that CreateSystem gives every
        // system, keeping each drop's long axis upright.
        main.startRotation = 0f;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.45f, 0.008f, 0.018f),
            new Color(0.9f, 0.025f, 0.045f));
        var emission = particles.emission;
        emission.rateOverTime = 10f;
        SetBox(particles, new Vector3(0.7f, 0.04f, 0.95f));
        SetDrift(particles, 0.055f, 0.13f, 0.28f);
        // An end size of 0.35 shrinks drops from 0.65 to 0.35 of their start size while they fade.
        SetFadeAndGrowth(particles, 0.35f);
        SetNoise(particles, 0.025f);
    }

    private static void CreateRedGlints(Transform parent)
    {
        Material material = CreateGlintMaterial("Blood altar red glints");
        if (material == null)
        {
            return;
        }
        // At 8 per second for a mean 1.35 s, about 11 glints are alive against a limit of 24.
        ParticleSystem particles = CreateSystem(parent, "Red glints", material, new Vector3(0f, 1.02f, 0f), 24);
        var main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.8f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.015f, 0.035f, 0.65f),
            new Color(1f, 0.07f, 0.11f, 0.9f));
        var emission = particles.emission;
        emission.rateOverTime = 8f;
        SetBox(particles, new Vector3(0.95f, 0.3f, 1.25f));
        SetDrift(particles, 0.025f, 0.02f, 0.08f);
        SetFadeAndGrowth(particles, 0.05f);
        // This has to follow SetFadeAndGrowth: it replaces that helper's size curve while the
        // module stays enabled, giving a flicker that peaks at 20% of life, dips to 0.3 at 45%,
        // recovers to 0.8 at 65% and shrinks to 0.05 at the end.
        var size = particles.sizeOverLifetime;
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.05f),
                new Keyframe(0.2f, 1f),
                new Keyframe(0.45f, 0.3f),
                new Keyframe(0.65f, 0.8f),
                new Keyframe(1f, 0.05f)));
        SetNoise(particles, 0.025f);
    }

    // The caller keeps the parent inactive until every module is configured,
    // so the prewarm runs with the caller's parameter values.
    internal static ParticleSystem CreateSystem(
        Transform parent,
        string name,
        Material material,
        Vector3 position,
        int limit)
    {
        var owner = new GameObject(name) { layer = parent.gameObject.layer };
        owner.transform.SetParent(parent, false);
        owner.transform.localPosition = position;
        // Adding a ParticleSystem also adds its ParticleSystemRenderer, which is why GetComponent
        // below finds one.
        var particles = owner.AddComponent<ParticleSystem>();
        // Stop and clear before configuring the main module.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        // Looping with a 4 s duration; prewarm simulates one full cycle up front, and since every
        // lifetime used here is under 4 s, each layer starts at its steady count.
        main.duration = 4f;
        main.loop = true;
        main.prewarm = true;
        main.playOnAwake = true;
        // Local simulation keeps live particles with the altar if it moves, Hierarchy scaling
        // follows the prefab's scale, and Pause culling stops simulating while off screen.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        main.cullingMode = ParticleSystemCullingMode.Pause;
        main.startSpeed = 0f;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.gravityModifier = 0f;
        main.maxParticles = limit;
        var renderer = owner.GetComponent<ParticleSystemRenderer>();
        // The material is assigned as shared, so the copy from CopyMaterial is used directly
        // without a per-renderer instance.
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sortMode = ParticleSystemSortMode.Distance;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return particles;
    }

    private static void SetBox(ParticleSystem particles, Vector3 scale)
    {
        var shape = particles.shape;
        shape.shapeType = ParticleSystemShapeType.Box;
        shape.scale = scale;
    }

    private static void SetDrift(
        ParticleSystem particles,
        float sideways,
        float minRise,
        float maxRise)
    {
        // Each particle picks its velocity at random: x and z between -sideways and +sideways, y
        // between minRise and maxRise. These are local units per second, so drift follows the
        // altar's orientation.
        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = new ParticleSystem.MinMaxCurve(-sideways, sideways);
        velocity.y = new ParticleSystem.MinMaxCurve(minRise, maxRise);
        velocity.z = new ParticleSystem.MinMaxCurve(-sideways, sideways);
    }

    internal static void SetFadeAndGrowth(ParticleSystem particles, float endSize)
    {
        // Colour keys are white, so the gradient only scales alpha and each layer keeps its own
        // start colour. Alpha rises from 0 to 0.85 in the first 20% of life, eases to 0.65 at 60%
        // and fades to 0 at death.
        var alpha = new Gradient();
        alpha.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[]
            {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(0.85f, 0.2f),
                new GradientAlphaKey(0.65f, 0.6f),
                new GradientAlphaKey(0f, 1f),
            });
        var color = particles.colorOverLifetime;
        color.enabled = true;
        color.color = new ParticleSystem.MinMaxGradient(alpha);
        var size = particles.sizeOverLifetime;
        size.enabled = true;
        // The multiplier eases from 0.65 to endSize, so an endSize above 0.65 grows the particle
        // over its life and one below shrinks it.
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            AnimationCurve.EaseInOut(0f, 0.65f, 1f, endSize));
    }

    private static void SetNoise(ParticleSystem particles, float strength)
    {
        var noise = particles.noise;
        noise.enabled = true;
        noise.strength = strength;
        noise.frequency = 0.6f;
        noise.scrollSpeed = 0.15f;
        noise.quality = ParticleSystemNoiseQuality.Low;
    }

    // Borrows the thistle's glow material for small, sparse red points.
    internal static Material CreateGlintMaterial(string name)
    {
        return CopyMaterial("Pickable_Thistle", "light_glow", name);
    }

    private static Material CopyMaterial(string prefabName, string materialName, string name)
    {
        var prefab = PrefabManager.Instance.GetPrefab(prefabName);
        if (prefab != null)
        {
            // Searches every particle renderer, inactive children included, and stops at the first
            // material whose name matches exactly and whose shader runs on this device.
            foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                foreach (var candidate in renderer.sharedMaterials)
                {
                    if (candidate == null || candidate.name != materialName
                        || candidate.shader == null || !candidate.shader.isSupported)
                    {
                        continue;
                    }
                    // A clone, so retinting never touches the source prefab.
                    var material = new Material(candidate) { name = name };
                    // Base and tint colours are reset to white so that the start colours each
                    // layer sets alone decide the hue.
                    if (material.HasProperty("_Color"))
                    {
                        material.SetColor("_Color", Color.white);
                    }
                    if (material.HasProperty("_TintColor"))
                    {
                        material.SetColor("_TintColor", Color.white);
                    }
                    // These two properties are set to fixed values only where the shader defines
                    // them; other shaders keep their copied values.
                    if (material.HasProperty("_InvFade"))
                    {
                        material.SetFloat("_InvFade", 6f);
                    }
                    if (material.HasProperty("_ZFadeDistance"))
                    {
                        material.SetFloat("_ZFadeDistance", 0.15f);
                    }
                    return material;
                }
            }
        }
        // Reached when the prefab is missing or no renderer carries a matching, supported
        // material; each caller treats null as "skip this layer".
        Plugin.Warn($"Could not find {prefabName}/{materialName} for {name}; skipping that particle layer.");
        return null;
    }
}
