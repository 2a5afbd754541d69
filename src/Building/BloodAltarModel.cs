/*
 * Replaces a building prefab's visuals with a mesh and material built from embedded resources.
 * Build reads flat vertex, normal, UV and triangle arrays from JSON and makes a Mesh. It then
 * removes the prefab's LOD groups, renderers, mesh filters, solid colliders and snap points, and
 * adds a child object with the mesh, a mesh collider and a thin box collider. Wear-and-tear
 * visuals are cleared and pointed at that child. CreateMaterial clones the stone floor's material
 * when it can find it, clears its extra maps, sets an embedded diffuse texture and a normal map
 * repacked from an embedded PNG.
 */
using System;
using System.IO;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;

namespace Vampirizm.Building
{
    internal static class BloodAltarModel
    {
        /// <summary>
        /// Only the marked properties are read, and their lowercase names match the JSON keys.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        private sealed class ModelData
        {
            [JsonProperty] public float[] vertices { get; set; } = null!;
            [JsonProperty] public float[] normals { get; set; } = null!;
            [JsonProperty] public float[] uv { get; set; } = null!;
            [JsonProperty] public int[] triangles { get; set; } = null!;
        }

        internal static void Build(GameObject prefab)
        {
            ModelData data;
            using (var stream = typeof(BloodAltarModel).Assembly.GetManifestResourceStream("Vampirizm.Assets.blood_altar.mesh.json"))
            {
                if (stream == null) throw new InvalidOperationException("Missing blood altar mesh.");
                using (var reader = new StreamReader(stream)) data = JsonConvert.DeserializeObject<ModelData>(reader.ReadToEnd())!;
            }
            var vertices = new System.Collections.Generic.List<Vector3>();
            var normals = new System.Collections.Generic.List<Vector3>();
            var uvs = new System.Collections.Generic.List<Vector2>();
            // Arrays are flat: vertex i uses entries 3i to 3i+2 and UV i uses 2i and 2i+1, so i =
            // 2 reads vertices 6, 7, 8 and UVs 4, 5.
            for (var i = 0; i < data.vertices.Length / 3; i++)
            {
                vertices.Add(new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]));
                normals.Add(new Vector3(data.normals[i * 3], data.normals[i * 3 + 1], data.normals[i * 3 + 2]));
                uvs.Add(new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]));
            }
            var mesh = new Mesh { name = "blood_altar" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(data.triangles, 0);
            mesh.RecalculateBounds();
            // Bounds come from the vertices, while tangents are computed from the supplied normals
            // and UVs for the normal map.
            mesh.RecalculateTangents();
            var material = CreateMaterial();
            // DestroyImmediate removes components at once, so the later GetComponentsInChildren
            // calls and the new child don't see the old parts.
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(group);
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true)) UnityEngine.Object.DestroyImmediate(filter);
            // Trigger colliders are kept; only solid ones are replaced by the new mesh and box
            // colliders.
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) if (!collider.isTrigger) UnityEngine.Object.DestroyImmediate(collider);
            foreach (var point in prefab.GetComponentsInChildren<Transform>(true)) if (point.CompareTag("snappoint")) UnityEngine.Object.DestroyImmediate(point.gameObject);
            var model = new GameObject("blood_altar_model") { layer = prefab.layer };
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = material;
            model.AddComponent<MeshCollider>().sharedMesh = mesh;
            var support = model.AddComponent<BoxCollider>();
            // A 1 x 0.025 x 1 m slab centred 0.0125 m up, so its bottom face lies at the model's
            // origin.
            support.center = new Vector3(0f, 0.0125f, 0f);
            support.size = new Vector3(1f, 0.025f, 1f);
            var wear = prefab.GetComponent<WearNTear>();
            // Clearing the state objects leaves WearNTear no old visuals to switch between as it
            // takes damage.
            wear.m_new = wear.m_worn = wear.m_broken = wear.m_wet = null;
            wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
            wear.m_nonSolidRenderers?.Clear();
            // Breaking fragments are taken from the new model object.
            wear.m_fragmentRoots = new[] { model };
        }

        private static Material CreateMaterial()
        {
            var reference = PrefabManager.Instance.GetPrefab("stone_floor_2x2");
            var wear = reference != null ? reference.GetComponent<WearNTear>() : null;
            // The material is taken from the reference piece's new-state visual first, then from
            // any of its mesh renderers, and otherwise from a plain Standard shader.
            var source = wear?.m_new != null ? wear.m_new.GetComponentInChildren<Renderer>(true) : null;
            if (source == null && reference != null) source = reference.GetComponentInChildren<MeshRenderer>(true);
            var material = source != null ? new Material(source.sharedMaterial) : new Material(Shader.Find("Standard"));
            material.name = "vampirizm_blood_altar";
            if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", 0f);
            // Each map that the shader exposes is cleared, so no texture from the reference stone
            // remains.
            foreach (var property in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_MossTex" })
                if (material.HasProperty(property)) material.SetTexture(property, null);
            material.DisableKeyword("_EMISSION");
            material.mainTexture = Items.ItemVisuals.LoadTexture("blood_altar.diffuse", null);
            material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
            if (material.HasProperty("_Color")) material.color = Color.white;
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            using (var stream = typeof(BloodAltarModel).Assembly.GetManifestResourceStream("Vampirizm.Assets.blood_altar.normal.png"))
            using (var payload = new MemoryStream())
            {
                if (stream == null) throw new InvalidOperationException("Missing blood altar normal map.");
                stream.CopyTo(payload);
                var image = AssetUtils.LoadImage(payload.ToArray())!;
                // Linear colour space with mipmaps, as a normal map needs.
                var normal = new Texture2D(image.width, image.height, TextureFormat.ARGB32, true, true) { name = "blood_altar_normal" };
                var pixels = image.GetPixels32();
                UnityEngine.Object.DestroyImmediate(image);
                // Red and blue are forced to 255, green is kept and red moves into alpha, the
                // DXT5nm-style layout that reads X from alpha; e.g. (128, 200, 50, 255) becomes
                // (255, 200, 255, 128).
                for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, pixels[i].g, 255, pixels[i].r);
                normal.SetPixels32(pixels);
                // Builds the mipmaps and drops the CPU-side pixel copy.
                normal.Apply(true, true);
                normal.anisoLevel = 4;
                // When the shader has no normal slot, only a warning is logged, and the material
                // keeps its diffuse texture.
                if (!material.HasProperty("_BumpMap"))
                {
                    Plugin.Warn($"Blood altar shader {material.shader.name} has no normal map slot.");
                }
                else
                {
                    material.SetTexture("_BumpMap", normal);
                    material.SetTextureScale("_BumpMap", Vector2.one);
                    material.SetTextureOffset("_BumpMap", Vector2.zero);
                    material.EnableKeyword("_NORMALMAP");
                    if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 1f);
                    Plugin.LogInfo($"Blood altar normal map assigned: {normal.width}x{normal.height}, shader={material.shader.name}, strength=1.");
                }
            }
            return material;
        }
    }
}
