/*
 * Adds a craftable rune item cloned from vanilla Stone and recognises it by prefab name. Register
 * hooks AddItem to Jotunn's vanilla-prefab event. AddItem unhooks, builds the config with an icon
 * read from an embedded PNG, clones Stone, gives every renderer tinted copies of its materials,
 * and hands the item to ItemManager.
 */
using System.IO;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Vampirizm.Items
{
    // The vampire rune crafted at the workbench from a leech trophy, a stone and rubies.
    internal static class VampireRune
    {
        /// <summary>
        /// IsRune compares drop-prefab names against this exact string.
        /// </summary>
        internal const string PrefabName = "VampirizmRune";
        /// <summary>
        /// Manifest resource name. If it cannot be found, LoadIcon warns and the config gets a null
        /// icon.
        /// </summary>
        private const string IconResource = "Vampirizm.Assets.vampire_rune.png";

        // Deep red base colour and a dim red glow.
        private static readonly Color Tint = new Color(0.35f, 0.05f, 0.07f, 1f);
        /// <summary>
        /// ApplyTint scales this by 0.6 before using it as the emission colour.
        /// </summary>
        private static readonly Color Glow = new Color(0.9f, 0.05f, 0.08f, 1f);

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        internal static bool IsRune(ItemDrop.ItemData item)
        {
            // A null item, or one without a drop prefab, is never a rune.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;
        }

        private static void AddItem()
        {
            // One-shot handler, so a later raise of the event cannot add the rune twice.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            var config = new ItemConfig
            {
                Name = "$item_vampirizm_rune",
                Description = "$item_vampirizm_rune_description",
                CraftingStation = Jotunn.Configs.CraftingStations.Workbench,
                Weight = 1f,
                StackSize = 10,
                Icons = new[] { LoadIcon() },
                Requirements = new[]
                {
                    new RequirementConfig("TrophyLeech", 1, 0, true),
                    new RequirementConfig("Stone", 1, 0, true),
                    new RequirementConfig("Ruby", 2, 0, true),
                },
            };

            // Cloned from vanilla Stone; ApplyTint gives the clone its own red materials.
            var item = new CustomItem(PrefabName, "Stone", config);
            // The tint is applied before AddItem, so the prefab that gets registered already
            // carries the red materials.
            ApplyTint(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
        }

        // Read from the embedded PNG.
        private static Sprite LoadIcon()
        {
            using (Stream resource = typeof(VampireRune).Assembly.GetManifestResourceStream(IconResource))
            using (MemoryStream buffer = new MemoryStream())
            {
                // A missing resource yields a null stream, which using accepts, so this check is
                // what stops the read.
                if (resource == null)
                {
                    Plugin.Warn("Vampire rune icon resource is missing.");
                    return null;
                }
                resource.CopyTo(buffer);
                // The whole PNG is copied into a byte array because AssetUtils.LoadImage takes
                // bytes.
                Texture2D texture = AssetUtils.LoadImage(buffer.ToArray());
                texture.name = "vampire_rune";
                // The sprite covers the full texture with its pivot at the centre.
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }

        // Instanced materials, so the stone prefab itself stays untouched; tinted base color plus emissive.
        private static void ApplyTint(GameObject prefab)
        {
            // Passing true includes renderers on inactive children.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // In Unity, the sharedMaterials getter returns a new array. The copies written
                // into it only reach the renderer when the array is assigned back below.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Empty material slots are left as they are.
                    if (materials[i] == null)
                    {
                        continue;
                    }
                    // Copying each material keeps vanilla Stone's own materials unchanged.
                    Material instance = new Material(materials[i]);
                    // Shaders without a colour or emission property are left without that change.
                    if (instance.HasProperty("_Color"))
                    {
                        instance.color = Tint;
                    }
                    if (instance.HasProperty("_EmissionColor"))
                    {
                        // The keyword turns on emission so the emission colour is actually used.
                        instance.EnableKeyword("_EMISSION");
                        instance.SetColor("_EmissionColor", Glow * 0.6f);
                    }
                    materials[i] = instance;
                }
                renderer.sharedMaterials = materials;
            }
        }
    }
}
