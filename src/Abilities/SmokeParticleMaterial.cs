/*
 * Builds, once, a soft white smoke-puff particle material. It copies the blood splash material,
 * gives it a procedurally drawn 128×128 cloud texture and switches it to alpha-blended transparent
 * rendering. While the source material is unavailable it returns null without caching, so later
 * calls try again.
 */
using UnityEngine;

namespace Vampirizm.Abilities
{
    internal static class SmokeParticleMaterial
    {
        private static Material _smokeMaterial;

        internal static Material GetMaterial()
        {
            if (_smokeMaterial != null)
            {
                return _smokeMaterial;
            }

            Material source = BloodSplashEffect.GetMaterial();
            if (source == null)
            {
                return null;
            }

            // Coarse cloud shape with soft edges.
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "VampirizmSmoke",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // u and v run from 0 to 1 inclusive across the texture.
                    float u = x / (float)(size - 1);
                    float v = y / (float)(size - 1);

                    // Coarse domain warp keeps the silhouette lumpy.
                    float warpX = (Mathf.PerlinNoise(u * 3f + 7f, v * 3f + 13f) - 0.5f) * 0.3f;
                    float warpY = (Mathf.PerlinNoise(u * 3f + 23f, v * 3f + 5f) - 0.5f) * 0.3f;
                    // r is the distance from the centre in a -1..1 square. Each warp term shifts
                    // it by up to ±0.15, which bends the round falloff into an uneven outline.
                    float r = new Vector2((u - 0.5f) * 2f + warpX, (v - 0.5f) * 2f + warpY).magnitude;

                    // Broad density: mostly low frequencies, a little fine noise.
                    float noise = Mathf.PerlinNoise(u * 5f + 11f, v * 5f + 17f) * 0.65f +
                                  Mathf.PerlinNoise(u * 11f + 31f, v * 11f + 3f) * 0.35f;

                    // All four edges fade out so the flat puff never reads as a plane.
                    float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    // Alpha combines three factors. It falls from the centre to zero at r of 1 or
                    // more, is scaled between 0.2 and 1 by noise, and reaches full strength only
                    // 0.1 of the width in from each border.
                    float alpha = Mathf.Pow(Mathf.Clamp01(1f - r), 1.6f) *
                                  Mathf.Lerp(0.2f, 1f, noise) *
                                  Mathf.SmoothStep(0f, 1f, edge * 10f);
                    // The pixels are pure white, so the colour comes from the particle system or
                    // the material tint.
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and releases the CPU copy, so the texture can no longer be
            // read or edited from script.
            texture.Apply(false, true);

            _smokeMaterial = new Material(source)
            {
                name = "VampirizmSmoke",
                mainTexture = texture
            };
            _smokeMaterial.mainTextureScale = Vector2.one;
            _smokeMaterial.mainTextureOffset = Vector2.zero;

            // The cloud uses ordinary `over` alpha blending.
            _smokeMaterial.SetFloat("_Mode", 2f); // Fade
            _smokeMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _smokeMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With depth writes off, overlapping puffs blend through each other instead of hiding
            // one another.
            _smokeMaterial.SetInt("_ZWrite", 0);
            _smokeMaterial.DisableKeyword("_ALPHATEST_ON");
            _smokeMaterial.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            _smokeMaterial.DisableKeyword("_ALPHAMODULATE_ON");
            _smokeMaterial.EnableKeyword("_ALPHABLEND_ON");
            _smokeMaterial.SetOverrideTag("RenderType", "Transparent");
            _smokeMaterial.renderQueue = 3000;
            // Tint and gloss are set only when the copied shader has these properties, so any
            // source shader can be used.
            if (_smokeMaterial.HasProperty("_Color")) { _smokeMaterial.SetColor("_Color", Color.white); }
            if (_smokeMaterial.HasProperty("_TintColor")) { _smokeMaterial.SetColor("_TintColor", Color.white); }
            if (_smokeMaterial.HasProperty("_Glossiness")) { _smokeMaterial.SetFloat("_Glossiness", 0f); }
            return _smokeMaterial;
        }
    }
}
