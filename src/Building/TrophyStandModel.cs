/*
 * Builds the trophy stand's collider, mesh, materials, light and particles from assets embedded in
 * the assembly. Build reads a JSON mesh resource and adds a convex collider from it first. On
 * machines with graphics, it also creates the render mesh with four materials, a disabled teal
 * point light and idle teal particles, and passes those three to
 * TrophyStandVisual.SetPresentation. The mesh resource is required; the normal map is optional and
 * is repacked on load.
 */
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using Vampirizm.Items;

namespace Vampirizm.Building
{
    internal static class TrophyStandModel
    {
        private const string ResourcePrefix = "Vampirizm.Assets.";

        /// <summary>
        /// Teal, about (0.13, 0.46, 0.49) on a 0-1 scale.
        /// </summary>
        internal static readonly Color GlowColor = new Color32(33, 117, 125, 255);
        /// <summary>
        /// Index of the emissive Ectoplasm material in the array returned by CreateMaterials.
        /// </summary>
        internal const int InlaySlot = 3;
        /// <summary>
        /// Serves as the glow's height, the particle cone's radius and the emission multiplier.
        /// </summary>
        internal const float IdleGlow = 0.32f;

        internal static void Build(GameObject prefab, TrophyStandVisual visual)
        {
            ModelData data;
            // A missing resource throws here, and TrophyStand.AddPiece catches and logs it.
            using (Stream resource = typeof(TrophyStandModel).Assembly.GetManifestResourceStream(ResourcePrefix + "trophy_stand.mesh.json"))
            using (StreamReader reader = new StreamReader(resource ?? throw new System.InvalidOperationException("Missing Trophy Stand mesh.")))
                data = JsonConvert.DeserializeObject<ModelData>(reader.ReadToEnd());

            // Built before the graphics check, so machines without a graphics device still get
            // collision.
            Mesh collider = new Mesh { name = "Trophy Stand collider", vertices = ToVectors(data.collider.vertices) };
            collider.SetTriangles(data.collider.triangles, 0);
            MeshCollider surface = prefab.AddComponent<MeshCollider>();
            surface.sharedMesh = collider;
            surface.convex = true;

            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // UVs and vertices arrive as flat float arrays, two and three values per entry;
            // integer division drops any leftover values.
            Vector2[] uv = new Vector2[data.uv.Length / 2];
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(data.uv[2 * i], data.uv[2 * i + 1]);
            Mesh mesh = new Mesh { name = "Trophy Stand", vertices = ToVectors(data.vertices), normals = ToVectors(data.normals), uv = uv, subMeshCount = data.submeshes.Length };
            // Bounds are skipped per submesh and computed once afterwards. Normals come from the
            // file and are not recalculated.
            for (int i = 0; i < data.submeshes.Length; i++) mesh.SetTriangles(data.submeshes[i], i, false);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();

            Component renderObject = TrophyStand.AddChild(prefab.transform, "Slate pedestal", Vector3.zero);
            renderObject.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = renderObject.gameObject.AddComponent<MeshRenderer>();
            // Material order must match the submesh order in the JSON; entry 3 is the emissive
            // one.
            renderer.sharedMaterials = CreateMaterials();

            Transform glowObject = TrophyStand.AddChild(prefab.transform, "Trophy glow", Vector3.up * IdleGlow);
            Light light = glowObject.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = GlowColor;
            light.range = 1.15f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
            // Starts disabled, like the particles below.
            light.enabled = false;

            visual.SetPresentation(renderer, light, CreateGlowParticles(prefab.transform));
        }

        private static ParticleSystem CreateGlowParticles(Transform parent)
        {
            Material particle = BloodAltarEffects.CreateGlintMaterial(
                "Trophy stand teal glow");
            if (particle == null) return null;

            ParticleSystem motes = BloodAltarEffects.CreateSystem(parent, "Teal motes", particle,
                Vector3.up * 0.3f, 20);
            ParticleSystem.MainModule main = motes.main;
            // Neither plays nor prewarms on its own, so it stays idle until something starts it.
            main.playOnAwake = false;
            main.prewarm = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.14f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
            // Same teal as the light, at 75% opacity.
            main.startColor = new Color(GlowColor.r, GlowColor.g, GlowColor.b, 0.75f);

            ParticleSystem.ShapeModule shape = motes.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // Unity's cone emits along local z; rotating -90 degrees about x points it up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.angle = 8f;
            shape.radius = IdleGlow;
            // Emits from the outer 35% of the radius, between about 0.21 and 0.32 from the centre.
            shape.radiusThickness = 0.35f;

            ParticleSystem.EmissionModule emission = motes.emission;
            emission.rateOverTime = 6f;
            BloodAltarEffects.SetFadeAndGrowth(motes, 1.25f);

            return motes;
        }

        private static Material[] CreateMaterials()
        {
            // Prefers the Standard shader. If Standard is missing or unsupported, it falls back to
            // the shader of the vanilla stone floor's build-state renderer.
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
            {
                WearNTear reference = PrefabManager.Instance.GetPrefab("stone_floor_2x2")?.GetComponent<WearNTear>();
                MeshRenderer rendererRef = reference?.m_new != null ? reference.m_new.GetComponentInChildren<MeshRenderer>(true) : null;
                if (rendererRef != null) shader = rendererRef.sharedMaterial.shader;
            }
            Texture2D diffuse = ItemVisuals.LoadTexture("trophy_stand_diffuse", null);
            Texture2D normal = LoadNormal();
            // All four materials share the diffuse and normal maps and differ only in smoothness,
            // metallic and emission.
            return new[]
            {
                CreateMaterial(shader, diffuse, normal, "Slate", 0.13f, 0f),
                CreateMaterial(shader, diffuse, normal, "Recessed slate", 0.09f, 0f),
                CreateMaterial(shader, diffuse, normal, "Weathered metal", 0.38f, 0.68f),
                CreateMaterial(shader, diffuse, normal, "Ectoplasm", 0.54f, 0.06f, true)
            };
        }

        private static Material CreateMaterial(Shader shader, Texture2D diffuse, Texture2D normal,
            string name, float smoothness, float metallic, bool emissive = false)
        {
            Material material = new Material(shader) { name = name, mainTexture = diffuse, color = Color.white };
            // Each property is set only when the shader has it, so the fallback shader works too.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", smoothness);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", 0f);
            if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", null);
            if (normal != null && material.HasProperty("_BumpMap"))
            {
                material.SetTexture("_BumpMap", normal);
                if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.7f);
                material.EnableKeyword("_NORMALMAP");
            }
            if (emissive && material.HasProperty("_EmissionColor"))
            {
                // Multiplying a Color by a float also scales alpha: 0.32 gives about (0.041,
                // 0.147, 0.157, 0.32).
                material.SetColor("_EmissionColor", GlowColor * IdleGlow);
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// Loads the embedded normal map as a linear, mipmapped texture. It returns null if the
        /// resource is missing or the image cannot be decoded, and the materials then go without a
        /// normal map.
        /// </summary>
        private static Texture2D LoadNormal()
        {
            using (Stream resource = typeof(TrophyStandModel).Assembly.GetManifestResourceStream(ResourcePrefix + "trophy_stand_normal.png"))
            using (MemoryStream stream = new MemoryStream())
            {
                if (resource == null) return null;
                resource.CopyTo(stream);
                Texture2D texture = new Texture2D(2,2, TextureFormat.RGBA32, true, true) { name = "Trophy Stand normal" };
                if (!AssetUtils.LoadImage(texture, stream.ToArray()))
                {
                    Object.DestroyImmediate(texture);
                    return null;
                }
                // Repack the normal map with X in alpha and Y in green.
                Color32[] pixels = texture.GetPixels32();
                // Unity's normal unpacking multiplies red by alpha for X, so red is set to 255 to
                // leave alpha as X, with Y kept in green.
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].g, 255, pixels[i].r);
                texture.SetPixels32(pixels);
                // Rebuilds the mipmaps from the repacked pixels and frees the CPU copy.
                texture.Apply(true, true);
                texture.anisoLevel = 4;
                return texture;
            }
        }

        /// <summary>
        /// Groups a flat array into Vector3s, three values each, and ignores any trailing partial
        /// triple.
        /// </summary>
        private static Vector3[] ToVectors(float[] values)
        {
            Vector3[] vectors = new Vector3[values.Length / 3];
            for (int i = 0; i < vectors.Length; i++) vectors[i] = new Vector3(values[3 * i], values[3 * i + 1], values[3 * i + 2]);
            return vectors;
        }

        /// <summary>
        /// Property names match the JSON keys. The arrays are flat, and submeshes holds one
        /// triangle index list per material slot.
        /// </summary>
        private sealed class ModelData
        {
            public float[] vertices { get; set; }
            public float[] normals { get; set; }
            public float[] uv { get; set; }
            public int[][] submeshes { get; set; }
            public CollisionData collider { get; set; }
        }

        private sealed class CollisionData
        {
            public float[] vertices { get; set; }
            public int[] triangles { get; set; }
        }
    }
}
