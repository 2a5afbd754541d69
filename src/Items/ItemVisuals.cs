/*
 * Loads embedded PNG resources as sprites and textures, and recolours item prefabs. Retexture and
 * Tint clone each renderer material before changing it and write the array back, so the prefab's
 * original material objects are left as they were. Retexture falls back to Tint when no material
 * matched. LoadTexture caches by resource name, so every later request for a name gets the first
 * texture built for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jotunn.Utils;
using UnityEngine;

namespace Vampirizm.Items
{
    // Icons, textures and recolouring for the mod's items.
    internal static class ItemVisuals
    {
        private const float BloodHue = 0.985f;

        internal static Sprite LoadIcon(string icon)
        {
            // Resources live under Vampirizm.Assets with a .png suffix, so bloody_stew resolves to
            // Vampirizm.Assets.bloody_stew.png. A missing resource returns null, which callers
            // receive as the icon.
            string resource = "Vampirizm.Assets." + icon + ".png";
            using (Stream stream = typeof(ItemVisuals).Assembly.GetManifestResourceStream(resource))
            using (MemoryStream bytes = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Warn("Icon resource is missing: " + resource);
                    return null;
                }

                stream.CopyTo(bytes);
                Texture2D texture = AssetUtils.LoadImage(bytes.ToArray());
                texture.name = icon;
                // The sprite covers the whole texture with its pivot at the centre.
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), 0.5f * Vector2.one);
            }
        }

        // Swaps in the authored texture for each material whose main texture matches a map key (compared
        // without spaces and case), re-hueing its colours; when nothing matches, the prefab is tinted instead.
        internal static void Retexture(GameObject prefab, Color fallbackTint, params KeyValuePair<string, string>[] maps)
        {
            bool swapped = false;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so changes only take effect
                // through the assignment after the loop.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null || materials[i].mainTexture == null) continue;
                    // Normalize turns Serpent Stew into serpentstew, so map keys match regardless
                    // of spaces and case.
                    string key = Normalize(materials[i].mainTexture.name);

                    foreach (KeyValuePair<string, string> map in maps)
                    {
                        if (key != Normalize(map.Key)) continue;

                        Texture2D texture = LoadTexture(map.Value, materials[i].mainTexture);
                        // A missing texture resource leaves this material alone and goes on to the
                        // remaining maps.
                        if (texture == null) continue;

                        // The copy keeps the original's shader and settings, so the source
                        // material itself is not modified.
                        Material retextured = new Material(materials[i]) { mainTexture = texture };
                        RehueColors(retextured);
                        materials[i] = retextured;
                        swapped = true;
                        // The first matching map wins for a material.
                        break;
                    }
                }
                renderer.sharedMaterials = materials;
            }

            if (!swapped)
            {
                Plugin.Warn("No vanilla texture matched on " + prefab.name + "; using the tint fallback.");
                Tint(prefab, fallbackTint);
            }
        }

        private static string Normalize(string name) => name.Replace(" ", "").ToLowerInvariant();

        private static readonly string[] TintProperties = { "_Color", "_EmissionColor", "_MossColor" };

        private static void RehueColors(Material material)
        {
            foreach (string name in TintProperties)
            {
                if (!material.HasProperty(name)) continue;
                Color from = material.GetColor(name);
                Color.RGBToHSV(from, out _, out float saturation, out float value);
                // Only the hue is replaced; each colour's saturation, brightness and alpha are
                // kept. The HDR flag lets brightness above 1, as in emission colours, survive the
                // round trip.
                Color to = Color.HSVToRGB(BloodHue, saturation, value, true);
                to.a = from.a;
                material.SetColor(name, to);
            }
        }

        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();

        internal static Texture2D LoadTexture(string resource, Texture original = null)
        {
            // The cache is checked before original is read, so sampling settings come from
            // whichever call loaded the resource first.
            if (TextureCache.TryGetValue(resource, out Texture2D cached)) return cached;

            string file = "Vampirizm.Assets." + resource + ".png";
            using (Stream stream = typeof(ItemVisuals).Assembly.GetManifestResourceStream(file))
            using (MemoryStream bytes = new MemoryStream())
            {
                if (stream == null)
                {
                    Plugin.Warn("Texture resource is missing: " + file);
                    return null;
                }

                stream.CopyTo(bytes);
                Texture2D texture = AssetUtils.LoadImage(bytes.ToArray());
                texture.name = resource;
                // Sampling follows the replaced texture when there is one.
                texture.filterMode = original != null ? original.filterMode : FilterMode.Bilinear;
                texture.wrapMode = original != null ? original.wrapMode : TextureWrapMode.Repeat;
                // Without an original, textures get bilinear filtering, repeat wrapping and
                // anisotropic level 4.
                texture.anisoLevel = original != null ? original.anisoLevel : 4;
                TextureCache[resource] = texture;
                return texture;
            }
        }

        internal static void Tint(GameObject prefab, Color tint)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    Material tinted = new Material(materials[i]);
                    // Multiplies component-wise: white times (0.9, 0.15, 0.19) gives exactly that
                    // red. Materials without _Color are still cloned but left uncoloured.
                    if (tinted.HasProperty("_Color")) tinted.color *= tint;
                    materials[i] = tinted;
                }
                renderer.sharedMaterials = materials;
            }
        }
    }
}
