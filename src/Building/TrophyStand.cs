/*
 * Registers a buildable trophy stand with the hammer once vanilla prefabs are available. AddPiece
 * fits an empty networked prefab with a placement collider, Piece, WearNTear and an ItemStand
 * limited to trophies. It then hands the prefab to TrophyStandModel.Build and TrophyStandVisual
 * for the mesh and effects, and adds the piece to the hammer's furniture category.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Items;

namespace Vampirizm.Building
{
    internal static class TrophyStand
    {
        private const string PrefabName = "vampirizm_trophy_stand";
        private const string NameKey = "$piece_vampirizm_trophy_stand";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
        }

        private static void AddPiece()
        {
            // Unsubscribes first, so the piece is registered only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
            try
            {
                // The code below expects this prefab to carry a ZNetView, MeshRenderer, MeshFilter
                // and BoxCollider.
                GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
                prefab.layer = LayerMask.NameToLayer("piece");
                ZNetView view = prefab.GetComponent<ZNetView>();
                view.m_persistent = true;
                view.m_type = ZDO.ObjectType.Solid;

                // Drops the placeholder renderer and filter; the stand's own mesh comes from
                // TrophyStandModel.
                Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
                Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
                BoxCollider placementCollider = prefab.GetComponent<BoxCollider>();
                // A thin slab at the base, 0.54 by 0.02 by 0.54.
                placementCollider.center = Vector3.up * 0.01f;
                placementCollider.size = new Vector3(0.54f, 0.02f, 0.54f);

                Piece piece = prefab.AddComponent<Piece>();
                piece.m_usage = Piece.UsageTagFlags.AllowedInDungeons;
                piece.m_noClipping = true;
                piece.m_noInWater = true;
                piece.m_notOnTiltingSurface = true;

                WearNTear wear = prefab.AddComponent<WearNTear>();
                wear.m_materialType = WearNTear.MaterialType.Wood;
                wear.m_noSupportWear = true;
                // Needs no support and gives none.
                wear.m_supports = false;
                wear.m_comOffset = Vector3.up * 0.1f;
                wear.m_noRoofWear = false;
                wear.m_burnable = false;

                ItemStand stand = prefab.AddComponent<ItemStand>();
                stand.m_name = NameKey;
                stand.m_orientationType = ItemStand.Orientation.Up;
                stand.m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Trophy);
                stand.m_canBeRemoved = true;
                // Trophies sit 0.32 up, the same height as TrophyStandModel's glow light
                // (IdleGlow).
                stand.m_attachOther = AddChild(prefab.transform, "Trophy mount", Vector3.up * 0.32f);
                // Removed trophies drop 0.29 up and 0.45 forward of the stand.
                stand.m_dropSpawnPoint = AddChild(prefab.transform, "Trophy drop", new Vector3(0f, 0.29f, 0.45f));

                // Added before Build, which passes it the renderer, light and particles.
                TrophyStandVisual visuals = prefab.AddComponent<TrophyStandVisual>();
                TrophyStandModel.Build(prefab, visuals);

                // Each cost is refunded on deconstruction (the final true); the 0 is the per-level
                // amount.
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
                {
                    Name = NameKey,
                    Description = "$piece_vampirizm_trophy_stand_description",
                    PieceTable = "Hammer",
                    Category = "Furniture",
                    Icon = ItemVisuals.LoadIcon("trophy_stand"),
                    Requirements = new[]
                    {
                        new RequirementConfig("Stone", 3, 0, true),
                        new RequirementConfig("Ectoplasm", 1, 0, true)
                    }
                }));
            }
            catch (System.Exception ex)
            {
                // Any failure, including a missing embedded mesh, leaves the piece unregistered
                // and only logs a warning.
                Plugin.Warn($"Could not register Trophy Stand: {ex}");
            }
        }

        internal static Transform AddChild(Transform parent, string name, Vector3 position)
        {
            GameObject child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            return child.transform;
        }
    }
}
