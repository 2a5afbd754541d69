/*
 * Registers the Orb of Vampire, a mage-table weapon cloned from the Club that deals no damage,
 * uses the BloodMagic skill and spends eitr per attack. AddItem builds the recipe and stops if the
 * clone has no ItemDrop. ConfigureShared then rewrites the stats, and BuildModel swaps the club's
 * model for a glowing textured sphere with a point light, an OrbGlow component and one sphere
 * collider. FindMaterial and CreateMaterial supply the sphere's material, preferring the surtling
 * core's first material. IsOrb recognises instances by their drop prefab name.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Items
{
    // The Orb of Vampire: a Club whose meshes and colliders are replaced at load by a small glowing red sphere
    // with a red point light.
    internal static class VampireOrb
    {
        internal const string PrefabName = "VampirizmOrb";
        internal const string Station = "piece_magetable";

        private const string BasePrefab = "Club";
        private const string MaterialSource = "SurtlingCore";

        private static readonly Vector3 HeldOffset = new Vector3(0f, 0.04f, 0.02f);
        private static readonly Color Emission = new Color(0.85f, 0.04f, 0.06f, 1f);

        private const float Diameter = 0.2f;

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        }

        private static void AddItem()
        {
            // One-shot handler, so the orb is built only on the first firing of the event.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

            // Ruby and Eitr each add 5 per quality level, up to the maximum quality of 3 set
            // below. The surtling core costs 1 with no per-level amount.
            ItemConfig config = new ItemConfig
            {
                Name = "$item_vampirizm_orb",
                Description = "$item_vampirizm_orb_description",
                CraftingStation = Station,
                RepairStation = Station,
                MinStationLevel = 2,
                Weight = 1.5f,
                Icons = new[] { ItemVisuals.LoadIcon("orb_of_vampire") },
                Requirements = new[]
                {
                    new RequirementConfig("Ruby", 10, 5, true),
                    new RequirementConfig("Eitr", 5, 5, true),
                    new RequirementConfig(MaterialSource, 1, 0, true),
                },
            };
            CustomItem item = new CustomItem(PrefabName, BasePrefab, config);
            // Without an ItemDrop there are no shared stats to configure, so a warning is logged
            // and nothing is registered.
            if (item.ItemDrop == null)
            {
                Plugin.Warn("Orb of Vampire: base prefab " + BasePrefab + " is unavailable; the orb is not registered.");
                return;
            }

            ConfigureShared(item.ItemDrop.m_itemData.m_shared);

            BuildModel(item.ItemPrefab);

            ItemManager.Instance.AddItem(item);
        }

        internal static bool IsOrb(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null && item.m_dropPrefab.name == PrefabName;

        private static void ConfigureShared(ItemDrop.ItemData.SharedData shared)
        {
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_skillType = global::Skills.SkillType.BloodMagic;
            shared.m_maxQuality = 3;

            shared.m_useDurability = true;
            shared.m_canBeReparied = true;
            shared.m_maxDurability = 200f;
            shared.m_durabilityPerLevel = 50f;
            shared.m_useDurabilityDrain = 1f;

            // default zeroes every damage type, so the orb's hits carry no damage.
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = 0f;
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_deflectionForce = 0f;
            shared.m_toolTier = 0;

            // The eitr cost is read from settings when the item is built.
            shared.m_attack.m_attackEitr = Plugin.Instance.Settings.OrbBaseEitr.Value;
            shared.m_attack.m_attackStamina = 0f;
            // When the club has no secondary attack animation, the primary is cloned after its
            // eitr cost is set. Either way both attacks then cost the same eitr and no stamina.
            if (string.IsNullOrEmpty(shared.m_secondaryAttack?.m_attackAnimation))
                shared.m_secondaryAttack = shared.m_attack.Clone();
            shared.m_secondaryAttack.m_attackEitr = shared.m_attack.m_attackEitr;
            shared.m_secondaryAttack.m_attackStamina = 0f;
        }

        private static void BuildModel(GameObject prefab)
        {
            // Must run before the renderers are destroyed, because its fallback search reads this
            // prefab's own renderers.
            Material glowRed = FindMaterial(prefab);

            // The sphere and light hang from the attach child when it exists, otherwise from the
            // root.
            Transform attach = prefab.transform.Find("attach") ?? prefab.transform;

            // Removes the club's LOD groups, mesh renderers with their mesh filters, and
            // colliders, so only the parts built below remain.
            foreach (LODGroup lod in prefab.GetComponentsInChildren<LODGroup>(true))
                Object.DestroyImmediate(lod);
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                GameObject host = renderer.gameObject;
                Object.DestroyImmediate(renderer);
                MeshFilter filter = host.GetComponent<MeshFilter>();
                if (filter != null) Object.DestroyImmediate(filter);
            }
            foreach (Collider cleared in prefab.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(cleared);

            GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The primitive's own collider is removed; the prefab instead gets a single hull
            // collider at the end.
            Object.DestroyImmediate(sphere.GetComponent<Collider>());
            sphere.name = "vampirizm_orb";
            sphere.layer = attach.gameObject.layer;
            sphere.transform.SetParent(attach, false);
            sphere.transform.localPosition = HeldOffset;
            // Uniform Diameter whatever the attach scale.
            float attachScale = Mathf.Max(0.0001f, attach.lossyScale.x);
            // A primitive sphere is one unit across at scale 1, so an attach lossy scale of 2
            // gives a local scale of 0.1 and a world diameter of 0.2. The 0.0001 floor avoids
            // dividing by zero, and only the x axis of the scale is used.
            sphere.transform.localScale = Vector3.one * (Diameter / attachScale);
            sphere.GetComponent<MeshRenderer>().sharedMaterial = CreateMaterial(glowRed);

            // The light shares the sphere's layer and offset, and casts no shadows.
            GameObject lightObject = new GameObject("vampirizm_orb_light") { layer = sphere.layer };
            lightObject.transform.SetParent(attach, false);
            lightObject.transform.localPosition = HeldOffset;
            Light orbLight = lightObject.AddComponent<Light>();
            orbLight.type = LightType.Point;
            orbLight.color = new Color(1f, 0.12f, 0.12f);
            orbLight.range = 2f;
            orbLight.intensity = 1.5f;
            orbLight.shadows = LightShadows.None;
            // OrbGlow sits on the attach object and is handed the sphere's transform and the
            // light.
            attach.gameObject.AddComponent<OrbGlow>().Setup(sphere.transform, orbLight);

            SphereCollider hull = prefab.AddComponent<SphereCollider>();
            // The hull is centred on the sphere in the root's local space. Its radius is half the
            // diameter divided by the root's x lossy scale, so a root scale of 0.5 gives 0.2
            // locally and 0.1 in the world.
            hull.center = prefab.transform.InverseTransformPoint(sphere.transform.position);
            hull.radius = (Diameter / 2f) / Mathf.Max(0.0001f, prefab.transform.lossyScale.x);
        }

        private static Material FindMaterial(GameObject fallback)
        {
            // Looks first in the surtling core, then in the given prefab, and returns the first
            // non-null shared material of any renderer. It returns null if neither has one.
            GameObject core = PrefabManager.Cache.GetPrefab<GameObject>(MaterialSource);
            foreach (GameObject root in new[] { core, fallback })
            {
                if (root == null) continue;
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                    if (renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }

            return null;
        }

        private static Material CreateMaterial(Material source)
        {
            // Without a source, a new Standard-shader material is used. Either way the result is a
            // fresh material, so the source is not changed.
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            material.name = "vampirizm_orb";

            Texture2D tex = ItemVisuals.LoadTexture("tex_orb_of_vampire");
            // A missing texture leaves the source's own main texture in place.
            if (tex != null)
            {
                material.mainTexture = tex;
                material.mainTextureScale = Vector2.one;
                material.mainTextureOffset = Vector2.zero;
                if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", tex);
            }

            // A white base colour leaves the texture's colours unchanged, while the emission adds
            // the red glow. The _EMISSION keyword must be on for Standard-style shaders to use the
            // emission colour.
            if (material.HasProperty("_Color")) material.color = Color.white;
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", Emission);
            }

            return material;
        }
    }
}
