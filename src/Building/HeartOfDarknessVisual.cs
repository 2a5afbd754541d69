/*
 * Builds the visible parts of a Heart of Darkness piece on an existing prefab, then animates them.
 * Build derives slate and ruby materials from a vanilla stone floor. It lathes a pedestal and a
 * crystal from radius/height profiles through AddFacetedMesh and RingVertex, and hangs a point
 * light and particle effects on the crystal. Last, it attaches this component with references to
 * the crystal and the light. Each frame, Update spins and bobs the crystal and pulses the light in
 * step with the bob. With no graphics device, Build returns before adding anything, so Update
 * never runs.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Vampirizm.Items;

namespace Vampirizm.Building
{
    // A slate pedestal beneath a rotating ruby crystal.
    internal sealed class HeartOfDarknessVisual : MonoBehaviour
    {
        /// <summary>
        /// Base light intensity; Update swings it by ±0.35, giving a range of 1.85 to 2.55.
        /// </summary>
        private const float LightIntensity = 2.2f;
        /// <summary>
        /// Serialized so that the references set in Build stay with the prefab and are remapped to
        /// each instance's own children when it is cloned.
        /// </summary>
        [SerializeField] private Transform _crystal;
        [SerializeField] private Light _light;

        internal static void Build(GameObject prefab)
        {
            // Without a graphics device there is nothing to render.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            // The vanilla stone floor's build-state renderer supplies the shader and base settings
            // that every material here starts from.
            Material slateSource = PrefabManager.Instance.GetPrefab("stone_floor_2x2").GetComponent<WearNTear>().m_new.GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            // Two tints of the same slate: a darker body and a lighter one for the bevel bands.
            Material slate = CreateSlate(slateSource, "Dark slate", new Color(0.39f, 0.35f, 0.39f));
            Material slateHighlight = CreateSlate(slateSource, "Slate bevel", new Color(0.57f, 0.51f, 0.55f));
            Texture2D ruby = ItemVisuals.LoadTexture("tex_orb_of_vampire", null);
            // Ruby materials reuse the slate shader but swap in the orb texture; the last argument
            // sets emission brightness.
            Material inlay = CreateRuby(slateSource.shader, ruby, "Crimson inlay", 0.8f);

            // Each Vector4 is one profile ring: x radius, y height, z sideways offset, w angle
            // offset in radians. Radius-0 rings at the bottom and top close the shape into discs.
            // The six band materials map to the six gaps between the seven rings: bottom disc
            // slate, lower bevel highlight, side slate, upper bevel highlight, the 0.47 to 0.428
            // ring as crimson inlay, then the slate top.
            AddFacetedMesh(prefab.transform, "Slate pedestal", 12, new[]
            {
                new Vector4(0f, 0.015f, 0f, 0f),
                new Vector4(0.53f, 0.015f, 0f, 0f),
                new Vector4(0.6f, 0.085f, 0f, 0.055f),
                new Vector4(0.55f, 0.207f, 0f, 0f),
                new Vector4(0.47f, 0.245f, 0f, 0f),
                new Vector4(0.428f, 0.248f, 0f, 0f),
                new Vector4(0f, 0.255f, 0f, 0f)
            }, new[] { slate, slateHighlight, inlay }, new[] { 0, 1, 0, 1, 2, 0 }, true);

            // Three ruby shades that differ only in emission strength, from a dim core to bright
            // facets.
            Material core = CreateRuby(slateSource.shader, ruby, "Deep garnet", 0.45f);
            Material garnet = CreateRuby(slateSource.shader, ruby, "Blood ruby", 1.65f);
            Material facets = CreateRuby(slateSource.shader, ruby, "Luminous facets", 3.2f);
            // Seven sides and rings shifting in z make a skewed, pointed crystal running from a
            // point at -0.55 to a point at 0.77. Every band entry is -1, so materials alternate
            // per facet instead of per band.
            Transform crystal = AddFacetedMesh(prefab.transform, "Blood crystal", 7, new[]
            {
                new Vector4(0f, -0.55f, -0.12f, 0f),
                new Vector4(0.22f, -0.23f, -0.085f, 0.19f),
                new Vector4(0.34f, -0.01f, -0.035f, 0f),
                new Vector4(0.265f, 0.31f, 0.085f, 0.22f),
                new Vector4(0f, 0.77f, 0.24f, 0f)
            }, new[] { core, garnet, facets }, new[] { -1, -1, -1, -1 }, false);
            // Resting height; Update keeps the bob centred on this same 0.94.
            crystal.localPosition = Vector3.up * 0.94f;

            // Parented to the crystal, so the light follows its spin and bob.
            GameObject lightObj = CreateChild(crystal, "Crimson light");
            lightObj.transform.localPosition = Vector3.up * 0.16f;
            Light glow = lightObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.11f, 0.16f);
            glow.intensity = LightIntensity;
            glow.range = 4.1f;
            // ForcePixel keeps the light per-pixel instead of letting it fall back to vertex
            // lighting.
            glow.renderMode = LightRenderMode.ForcePixel;
            glow.shadows = LightShadows.None;
            AddGlowEffects(crystal, prefab.transform);

            // Added last, once the crystal and light exist, so the fields Update reads are set on
            // any prefab that carries this component.
            HeartOfDarknessVisual component = prefab.AddComponent<HeartOfDarknessVisual>();
            component._crystal = crystal;
            component._light = glow;
        }

        private void Update()
        {
            // Spins 16 degrees per second about the crystal's own up axis, one full turn every
            // 22.5 seconds.
            _crystal.Rotate(Vector3.up, 16f * Time.deltaTime, Space.Self);
            // At 1.6 rad/s, one bob cycle takes about 3.9 seconds. The same phase moves the height
            // between 0.885 and 0.995 and drives the light.
            float phase = Mathf.Sin(Time.time * 1.6f);
            _crystal.localPosition = Vector3.up * (0.94f + 0.055f * phase);
            if (_light != null) _light.intensity = LightIntensity + 0.35f * phase;
        }

        private static Material CreateSlate(Material source, string name, Color color)
        {
            // Copying the source material keeps its shader, textures and settings; only the name
            // and tint change.
            Material material = new Material(source)
            {
                name = name,
                color = color
            };
            // Each property is set only if the shader has it, so this also works on shaders
            // without these inputs. The moss colour is set to the tint itself.
            if (material.HasProperty("_RippleDistance")) material.SetFloat("_RippleDistance", 0f);
            if (material.HasProperty("_MossTex")) material.SetTexture("_MossTex", null);
            if (material.HasProperty("_MossColor")) material.SetColor("_MossColor", color);
            return material;
        }

        private static Material CreateRuby(Shader shader, Texture2D texture, string name, float intensity)
        {
            Material material = new Material(shader)
            {
                name = name,
                mainTexture = texture,
                color = Color.white
            };
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.55f);
            if (material.HasProperty("_EmissionColor"))
            {
                // The ruby texture doubles as the emission map, so the glow follows its pattern.
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", texture);
                // Emission is tinted toward red; for example, intensity 1.65 gives (1.65, 0.957,
                // 1.155), and values above 1 exceed white.
                material.SetColor("_EmissionColor", new Color(intensity, intensity * 0.58f, intensity * 0.70f));
                // The keyword switches on the shader's emission path; setting the colour alone
                // does not do so on Standard-style shaders.
                material.EnableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// Lathes a profile into a closed, faceted solid. Each consecutive pair of rings forms a
        /// band of quads around the axis, and each quad is split into two triangles. Every triangle
        /// gets its own three vertices, so RecalculateNormals yields flat per-face normals and hard
        /// facet edges. bandMaterials needs one entry per band (profile.Length - 1), and an entry
        /// of -1 alternates materials per triangle.
        /// </summary>
        private static Transform AddFacetedMesh(Transform parent, string name, int sides,
            Vector4[] profile, Material[] materials, int[] bandMaterials, bool planarCaps)
        {
            var vertices = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            void AddTriangle(System.Collections.Generic.List<int> indices, Vector3 a, Vector3 b, Vector3 c,
                Vector2 uvA, Vector2 uvB, Vector2 uvC)
            {
                indices.Add(vertices.Count); indices.Add(vertices.Count + 1); indices.Add(vertices.Count + 2);
                vertices.Add(a); vertices.Add(b); vertices.Add(c);
                uv.Add(uvA); uv.Add(uvB); uv.Add(uvC);
            }

            // Use an independent submesh for every material slot.
            var triangles = new System.Collections.Generic.List<int>[materials.Length];
            for (int i = 0; i < materials.Length; i++) triangles[i] = new System.Collections.Generic.List<int>();
            // With caps on, the side texture wraps three times around; without them, once. For
            // example, pedestal side 4 of 12 spans u 1.0 to 1.25.
            float bandRange = planarCaps ? 3f : 1f;
            for (int ring = 0; ring < profile.Length - 1; ring++)
                for (int side = 0; side < sides; side++)
                {
                Vector4 lower = profile[ring];
                Vector4 upper = profile[ring + 1];
                // Wraps the last side back to side 0 to close the ring.
                int nextSide = (side + 1) % sides;
                Vector3 a = RingVertex(lower, side, sides);
                Vector3 b = RingVertex(lower, nextSide, sides);
                Vector3 c = RingVertex(upper, side, sides);
                Vector3 d = RingVertex(upper, nextSide, sides);
                // Bands that rise less than 0.015 count as flat caps. In the pedestal these are
                // the bottom disc (rise 0) and the two top bands (rises 0.003 and 0.007).
                bool planarCap = planarCaps && upper.y - lower.y < 0.015f;
                float uLeft = bandRange * side / sides, uRight = bandRange * (side + 1) / sides;
                Vector2 uvA = TextureCoordinates(a, uLeft, planarCap), uvB = TextureCoordinates(b, uRight, planarCap);
                Vector2 uvC = TextureCoordinates(c, uLeft, planarCap), uvD = TextureCoordinates(d, uRight, planarCap);
                int fixedMaterial = bandMaterials[ring];
                // A zero-radius ring is a single point, so one of the quad's two triangles would
                // be degenerate. Each triangle is added only when its edge ring has width, which
                // turns the pedestal's bottom band into a fan.
                if (lower.x > 0f)
                {
                    // Alternating case: side 2 in ring 1 with three materials picks (2+1)%3 = 0
                    // for the lower triangle and 1 for the upper.
                    int material = fixedMaterial >= 0 ? fixedMaterial : (side + ring) % materials.Length;
                    AddTriangle(triangles[material], a, c, b, uvA, uvC, uvB);
                }
                if (upper.x > 0f)
                {
                    int material = fixedMaterial >= 0 ? fixedMaterial : (side + ring + 1) % materials.Length;
                    AddTriangle(triangles[material], b, c, d, uvB, uvC, uvD);
                }
            }
            // One submesh per material slot, in the same order as sharedMaterials below.
            Mesh mesh = new Mesh { name = name, subMeshCount = materials.Length };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            for (int i = 0; i < materials.Length; i++) mesh.SetTriangles(triangles[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            GameObject child = CreateChild(parent, name);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return child.transform;
        }

        private static Vector2 TextureCoordinates(Vector3 point, float u, bool planar)
        {
            // Caps are mapped top-down from x and z; sides use the band's u around the axis and
            // the height up it.
            return planar ? new Vector2(point.x, point.z) : new Vector2(u, point.y);
        }

        private static Vector3 RingVertex(Vector4 ring, int side, int sides)
        {
            // Adds the ring's twist to the side's angle, and pulls odd sides in to 89% radius so
            // the facets are uneven. For example, ring (0.6, 0.085, 0, 0.055), side 1 of 12 gives
            // an angle of about 0.579 rad, a radius of 0.534 and a vertex near (0.447, 0.085,
            // 0.292).
            float angle = 2f * Mathf.PI * side / sides + ring.w;
            float radius = ring.x * (side % 2 == 0 ? 1f : 0.89f);
            // The ring's z shifts it along x, which is what tilts the crystal.
            return new Vector3(ring.z + radius * Mathf.Cos(angle), ring.y, radius * Mathf.Sin(angle));
        }

        /// <summary>
        /// Adds a one-particle halo on the crystal and drifting embers around the piece. Both are
        /// skipped when no glint material comes back.
        /// </summary>
        private static void AddGlowEffects(Transform crystal, Transform parent)
        {
            Material particle = BloodAltarEffects.CreateGlintMaterial("Heart of Darkness glow");
            if (particle == null) return;

            // A copy of the glint material with a generated radial falloff texture. Scale and
            // offset are reset so the texture maps once across the particle.
            Material halo = new Material(particle) { name = "Heart of Darkness halo", mainTexture = CreateHaloTexture() };
            halo.mainTextureScale = Vector2.one;
            halo.mainTextureOffset = Vector2.zero;
            ParticleSystem center = BloodAltarEffects.CreateSystem(crystal, "Crimson halo", halo,
                Vector3.up * 0.08f, 1);
            ParticleSystem.MainModule haloMain = center.main;
            // A lifetime equal to the duration keeps the single burst particle alive for the whole
            // cycle.
            haloMain.startLifetime = haloMain.duration;
            haloMain.startSize = 2f;
            haloMain.startColor = new Color(1f, 0.025f, 0.07f, 0.36f);
            ParticleSystem.ShapeModule haloShape = center.shape;
            haloShape.enabled = false;
            ParticleSystem.EmissionModule haloEmission = center.emission;
            // Continuous emission is off; only the single burst at time 0 emits.
            haloEmission.rateOverTime = 0f;
            haloEmission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });

            ParticleSystem motes = BloodAltarEffects.CreateSystem(parent, "Crimson embers", particle,
                Vector3.up * 0.8f, 36);
            ParticleSystem.MainModule main = motes.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 2.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.075f, 0.14f, 0.82f), new Color(1f, 0.32f, 0.25f, 1f));
            // A slightly negative gravity makes the embers rise slowly.
            main.gravityModifier = -0.025f;

            ParticleSystem.EmissionModule emission = motes.emission;
            emission.rateOverTime = 12f;
            ParticleSystem.ShapeModule shape = motes.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.48f;
            ParticleSystem.ColorOverLifetimeModule colour = motes.colorOverLifetime;
            colour.enabled = true;
            Gradient alpha = new Gradient();
            // Alpha fades in to full at 28% of life, then back out to zero.
            alpha.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.28f), new GradientAlphaKey(0f, 1f) });
            colour.color = alpha;
        }

        /// <summary>
        /// Pixel coordinates map to -1..1, strength is 1 - r² clamped at 0, and alpha is strength
        /// squared for a softer edge. For example, pixel (47, 31) maps to about (0.49, -0.02),
        /// giving strength 0.76 and alpha 0.57; the corners give 0.
        /// </summary>
        private static Texture2D CreateHaloTexture()
        {
            // The final true makes the texture linear, so these values are not gamma-converted.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, true) { name = "Heart of Darkness halo falloff" };
            // Clamp stops opposite edges from bleeding in under bilinear filtering.
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    Vector2 point = new Vector2(2f * x / 63f - 1f, 2f * y / 63f - 1f);
                    float strength = Mathf.Clamp01(1f - point.sqrMagnitude);
                    pixels[y * 64 + x] = new Color(strength, strength, strength, strength * strength);
                }
            texture.SetPixels(pixels);
            // The second true frees the CPU-side copy, so the pixels can no longer be read back.
            texture.Apply(false, true);
            return texture;
        }

        private static GameObject CreateChild(Transform parent, string name)
        {
            // Children share the parent's layer, and SetParent with false keeps the zero local
            // transform.
            GameObject child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            return child;
        }
    }
}
