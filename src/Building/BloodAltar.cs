using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Building;

// Blood altar: a Hammer piece cloned from the workbench with its crafting
// behaviour stripped.
internal static class BloodAltar
{
    internal const string PrefabName = "blood_altar";

    internal static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += AddPiece;
    }

    private static void AddPiece()
    {
        // Unsubscribing first means the piece is added only once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
        try
        {
            // The final true on each requirement marks it as recovered when the piece is
            // deconstructed.
            var clone = new CustomPiece(PrefabName, "piece_workbench", new PieceConfig
            {
                Name = "$piece_vampirizm_blood_altar",
                Description = "$piece_vampirizm_blood_altar_description",
                PieceTable = "Hammer",
                Category = "Crafting",
                Icon = Items.ItemVisuals.LoadIcon(PrefabName),
                Requirements = new[]
                {
                    new RequirementConfig("Stone", 10, 0, true),
                    new RequirementConfig("Ruby", 5, 0, true),
                    new RequirementConfig("SurtlingCore", 4, 0, true),
                    new RequirementConfig("VampirizmRune", 1, 0, true),
                }
            });

            var prefab = clone.PiecePrefab;
            var piece = prefab.GetComponent<Piece>();
            // The altar is not a crafting station and gives no comfort.
            piece.m_craftingStation = null;
            piece.m_comfort = 0;
            // A workbench clone also carries its crafting station and area
            // marker; both go.
            var station = prefab.GetComponent<CraftingStation>();
            if (station != null)
            {
                // The marker is destroyed on its own only when it is a separate object. Destroying
                // the prefab itself would wipe the clone.
                if (station.m_areaMarker != null && station.m_areaMarker != prefab)
                {
                    UnityEngine.Object.DestroyImmediate(station.m_areaMarker);
                }
                // DestroyImmediate removes the components within this call, before the piece is
                // registered.
                UnityEngine.Object.DestroyImmediate(station);
            }
            // Projectors, effect areas, trigger colliders and the workbench's
            // marker and status visuals are removed outright.
            foreach (var projector in prefab.GetComponentsInChildren<CircleProjector>(true))
            {
                UnityEngine.Object.DestroyImmediate(projector);
            }
            foreach (var effect in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                UnityEngine.Object.DestroyImmediate(effect);
            }
            foreach (var trigger in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (trigger.isTrigger)
                {
                    UnityEngine.Object.DestroyImmediate(trigger);
                }
            }
            // The array is captured before anything is destroyed. Destroying a parent also
            // destroys children still listed, hence the null check.
            foreach (var child in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && (child.name == "AreaMarker" || child.name == "InUse" || child.name == "HaveFire"))
                {
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
            }
            // The model, interaction and effects are added only after the stripping above.
            // Otherwise their trigger colliders or child names could be removed too.
            BloodAltarModel.Build(prefab);
            prefab.AddComponent<BloodAltarInteraction>();
            BloodAltarEffects.Build(prefab);
            // The workbench clone is expected to carry WearNTear. Without it the next line throws
            // and the catch below logs it.
            var wear = prefab.GetComponent<WearNTear>();
            // A stone piece that does not burn, gives no support and takes no
            // wear from lacking a roof or support.
            wear.m_materialType = WearNTear.MaterialType.Stone;
            wear.m_noSupportWear = false;
            wear.m_supports = false;
            wear.m_noRoofWear = false;
            wear.m_burnable = false;

            // The piece is registered only after every change above.
            PieceManager.Instance.AddPiece(clone);

            // A persistent companion prefab that carries the altar interaction.
            var recovery = PrefabManager.Instance.CreateEmptyPrefab("vampirizm_altar_recovery", true);
            var anchor = recovery.GetComponent<ZNetView>();
            anchor.m_persistent = true;
            anchor.m_type = ZDO.ObjectType.Solid;
            recovery.AddComponent<BloodAltarInteraction>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(recovery, false));
        }
        catch (Exception ex)
        {
            Plugin.Warn($"Could not register blood altar: {ex}");
        }
    }
}
