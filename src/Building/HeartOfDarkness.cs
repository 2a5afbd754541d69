/*
 * Adds a hammer piece made from an empty prefab. It gets a flat box collider, fire-group comfort
 * and stone wear, and its look is built by HeartOfDarknessVisual. While enabled with a valid
 * network object, each instance sits in a static set, and IsNear asks whether any of them lies
 * within 6 m of a point.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Vampirizm.Items;

namespace Vampirizm.Building;

internal sealed class HeartOfDarkness : MonoBehaviour
{
    internal const string PrefabName = "vampirizm_heart_of_darkness";
    /// <summary>
    /// Shared by all instances: filled in OnEnable and emptied in OnDisable.
    /// </summary>
    private static readonly HashSet<HeartOfDarkness> PlacedHearts = new();
    private const float RestRadius = 6f;
    private ZNetView _view;

    /// <summary>
    /// IsNear tests this again at query time, so a heart whose view has stopped being valid is
    /// ignored.
    /// </summary>
    internal bool IsPlaced => isActiveAndEnabled && _view != null && _view.IsValid();

    internal static void Register() => PrefabManager.OnVanillaPrefabsAvailable += AddPiece;

    private static void AddPiece()
    {
        // Runs once; the handler removes itself before doing any work.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPiece;
        try
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            prefab.layer = LayerMask.NameToLayer("piece");
            prefab.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Solid;
            // The empty prefab's mesh is removed so only the visual from HeartOfDarknessVisual is
            // drawn. Its box collider is kept and resized.
            Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            var collider = prefab.GetComponent<BoxCollider>();
            // A 1.05 by 1.05 slab, 0.26 tall, resting on the ground: its centre is at half the
            // height.
            collider.center = new Vector3(0, .13f, 0);
            collider.size = new Vector3(1.05f, .26f, 1.05f);
            var piece = prefab.AddComponent<Piece>();
            piece.m_comfort = 1; piece.m_comfortGroup = Piece.ComfortGroup.Fire;
            piece.m_noInWater = piece.m_noClipping = true;
            // The piece is tagged for workbench and portal use.
            piece.m_usage = Piece.UsageTagFlags.UseWorkbench | Piece.UsageTagFlags.UsePortal;
            var wear = prefab.AddComponent<WearNTear>();
            wear.m_materialType = WearNTear.MaterialType.Stone;
            wear.m_noRoofWear = wear.m_noSupportWear = wear.m_burnable = wear.m_supports = false;
            prefab.AddComponent<HeartOfDarkness>();
            HeartOfDarknessVisual.Build(prefab);
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, new PieceConfig
            {
                Name = "$piece_vampirizm_heart_of_darkness", Description = "$piece_vampirizm_heart_of_darkness_description",
                PieceTable = "Hammer", Category = "Furniture", Icon = ItemVisuals.LoadIcon("heart_of_darkness"),
                Requirements = new[] { new RequirementConfig("Stone", 5, 0, true), new RequirementConfig("Ruby", 1, 0, true), new RequirementConfig("SurtlingCore", 1, 0, true) }
            }));
        }
        catch (System.Exception ex) { Plugin.Warn($"Could not register Heart of Darkness: {ex}"); }
    }
    private void Awake() => _view = GetComponent<ZNetView>();
    /// <summary>
    /// Awake runs before OnEnable, so _view is already set when IsPlaced is checked.
    /// </summary>
    private void OnEnable() { if (IsPlaced) PlacedHearts.Add(this); }
    private void OnDisable() => PlacedHearts.Remove(this);
    internal static bool IsNear(Vector3 point)
    {
        foreach (var heart in PlacedHearts)
            if (heart.IsPlaced && (heart.transform.position - point).sqrMagnitude <= RestRadius * RestRadius) return true;
        return false;
    }
}
