/*
 * Adds two coffin bed pieces to the hammer once vanilla prefabs are available. Each is cloned from
 * the vanilla bed and given bed comfort and a blood value. Each can also be reskinned with a mesh
 * read from an embedded JSON resource. The new model is built under a staging child first, and the
 * old renderers, LOD groups, mesh filters and solid colliders are removed only after that build
 * succeeds; on failure the vanilla look is kept. At runtime CoffinBed polls for a living player
 * lying in it and swings its lid shut two seconds after someone lies down.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vampirizm.Building;
/// <summary>
/// Drives the lid animation from occupancy. It only animates when the custom model supplied a Lid
/// hinge.
/// </summary>
public sealed class CoffinBed : MonoBehaviour
{
    /// <summary>
    /// Assigned at registration: 15 for the wooden coffin, 55 for the vampire coffin.
    /// </summary>
    public int Blood;
    public Transform Lid;
    private ZNetView _view;
    private bool _occupied;
    private float _occupiedSince;
    /// <summary>
    /// Starts at 105 degrees, the open angle that Build also gives the hinge, so the lid does not
    /// jump on the first frame.
    /// </summary>
    private float _angle = 105f;
    private float _nextPoll;
    private const float CloseDelay = 2f;
    private void Awake() => _view = GetComponent<ZNetView>();
    private void Update()
    {
        // Lid stays null when the custom model failed, so a coffin using the vanilla bed model
        // does nothing here.
        if (Lid == null) return;
        // Occupancy is polled at most every 0.2 s. _occupiedSince is reset only when the state
        // changes to occupied, so the close timer counts from the moment someone lies down.
        if (Time.time >= _nextPoll) { _nextPoll = Time.time + .2f; var occupied = IsOccupied(); if (occupied != _occupied) { _occupied = occupied; if (_occupied) _occupiedSince = Time.time; } }
        bool closed = _occupied && Time.time >= _occupiedSince + CloseDelay;
        // The lid moves at 100 degrees per second, so a full close from 105 to 0 takes about 1.05
        // s after the 2 s delay. If the player leaves midway, the lid reverses from its current
        // angle.
        _angle = Mathf.MoveTowards(_angle, closed ? 0f : 105f, Time.deltaTime * 100f);
        Lid.localRotation = Quaternion.AngleAxis(_angle, Vector3.forward);
    }
    private bool IsOccupied()
    {
        // Without a valid network object there is no ZDO id to compare against, so the coffin
        // counts as empty.
        if (_view == null || !_view.IsValid()) return false;
        foreach (var player in Player.GetAllPlayers())
            if (player != null && !player.IsDead() && player.InBed())
            {
                // The local player is matched through its attach point's parents. A local player
                // in a different bed is skipped rather than checked by ZDO.
                if (player == Player.m_localPlayer) { if (AttachedTo(player) == this) return true; continue; }
                var view = player.GetComponent<ZNetView>();
                // A remote player counts when its SyncTransform connection points at this coffin's
                // ZDO.
                if (view != null && view.IsValid() && view.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.SyncTransform) == _view.GetZDO().m_uid) return true;
            }
        return false;
    }
    /// <summary>
    /// Returns the CoffinBed among the parents of the player's attach point, or null if the player
    /// is not attached.
    /// </summary>
    internal static CoffinBed AttachedTo(Player player)
    {
        var attach = player.GetAttachPoint();
        return attach == null ? null : attach.GetComponentInParent<CoffinBed>();
    }
}
/// <summary>
/// Opt-in serialization maps only the listed JSON keys.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public sealed class CoffinModelData
{
    [JsonProperty("parts")] public CoffinModelPart[] parts;
}
[JsonObject(MemberSerialization.OptIn)]
public sealed class CoffinModelPart
{
    [JsonProperty("material")] public string material;
    [JsonProperty("lid")] public bool lid;
    /// <summary>
    /// Flat x,y,z triples, three floats per vertex.
    /// </summary>
    [JsonProperty("vertices")] public float[] vertices;
    [JsonProperty("normals")] public float[] normals;
    /// <summary>
    /// Flat u,v pairs read with the same index as the vertices, so it needs at least two floats per
    /// vertex.
    /// </summary>
    [JsonProperty("uv")] public float[] uv;
    [JsonProperty("triangles")] public int[] triangles;
}
internal static class CoffinModels
{
    /// <summary>
    /// Replaces the prefab's visuals with the JSON model. It throws on a missing or empty resource,
    /// after undoing its own changes.
    /// </summary>
    internal static void Build(GameObject prefab, string asset, CoffinBed coffin)
    {
        var wear = prefab.GetComponent<WearNTear>();
        // The first renderer under the intact-state object supplies the template material. When
        // there is none, CreateMaterial falls back to the Standard shader.
        var source = wear.m_new != null ? wear.m_new.GetComponentInChildren<Renderer>(true) : null;
        var shared = source != null ? source.sharedMaterial : null;
        // The old components are collected before the staging child exists, so the new parts are
        // not among the ones destroyed later.
        var oldLod = prefab.GetComponentsInChildren<LODGroup>(true);
        var old = prefab.GetComponentsInChildren<Renderer>(true);
        var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
        var oldColliders = prefab.GetComponentsInChildren<Collider>(true);
        var root = Child("coffin_model_staging", prefab.transform);
        try
        {
            CoffinModelData data;
            // The resource name is the asset inside the Vampirizm.Assets namespace; for example
            // "wooden_coffin" becomes Vampirizm.Assets.wooden_coffin.json.
            using (var stream = typeof(CoffinModels).Assembly.GetManifestResourceStream("Vampirizm.Assets." + asset + ".json"))
            {
                if (stream == null) throw new InvalidOperationException("Missing coffin model: " + asset);
                using var reader = new System.IO.StreamReader(stream);
                data = JsonConvert.DeserializeObject<CoffinModelData>(reader.ReadToEnd());
            }
            if (data?.parts == null || data.parts.Length == 0) throw new InvalidOperationException("Empty coffin model: " + asset);
            var materials = new Dictionary<string, Material>();
            foreach (var part in data.parts)
            {
                // One Material per material name, shared by every part that names it.
                if (!materials.TryGetValue(part.material, out var material)) materials.Add(part.material, material = CreateMaterial(shared, part.material));
                var parent = root.transform;
                if (part.lid)
                {
                    // The hinge is created once, by the first lid part. It sits at (-0.6, 0.77, 0)
                    // and is rotated 105 degrees about Z, the open pose. Later lid parts reuse it.
                    if (coffin.Lid == null) { coffin.Lid = Child("lid_hinge", parent).transform; coffin.Lid.localPosition = new Vector3(-.6f, .77f, 0); coffin.Lid.localRotation = Quaternion.AngleAxis(105f, Vector3.forward); }
                    parent = coffin.Lid;
                }
                var partObject = Child((part.lid ? "lid_" : "body_") + part.material, parent);
                // Integer division drops any leftover floats; for example, 10 floats give 3
                // vertices.
                var vertices = new Vector3[part.vertices.Length / 3];
                var uv = new Vector2[vertices.Length];
                for (int i = 0; i < vertices.Length; i++) { vertices[i] = new Vector3(part.vertices[i * 3], part.vertices[i * 3 + 1], part.vertices[i * 3 + 2]); uv[i] = new Vector2(part.uv[i * 2], part.uv[i * 2 + 1]); }
                var mesh = new Mesh { name = asset + "_" + partObject.name };
                // Normals and bounds are computed from the geometry after the triangles are set.
                mesh.SetVertices(new List<Vector3>(vertices)); mesh.SetUVs(0, new List<Vector2>(uv)); mesh.SetTriangles(part.triangles, 0, false); mesh.RecalculateNormals(); mesh.RecalculateBounds();
                partObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                partObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            }
            AddColliders(root.transform);
        }
        catch { UnityEngine.Object.DestroyImmediate(root); coffin.Lid = null; throw; }
        foreach (var item in oldLod) UnityEngine.Object.DestroyImmediate(item);
        foreach (var item in old) UnityEngine.Object.DestroyImmediate(item);
        foreach (var item in meshes) UnityEngine.Object.DestroyImmediate(item);
        // Trigger colliders are kept; only solid ones are replaced by the coffin colliders.
        foreach (var item in oldColliders) if (!item.isTrigger) UnityEngine.Object.DestroyImmediate(item);
        // Detaches WearNTear's wear-state and snow objects and fragment roots, since their
        // renderers were just destroyed.
        wear.m_wet = null; wear.m_new = wear.m_worn = wear.m_broken = null;
        wear.m_snowBroken = null; wear.m_snow = wear.m_snowWorn = null;
        wear.m_nonSolidRenderers?.Clear();
        wear.m_fragmentRoots = Array.Empty<GameObject>();
        root.name = "coffin_model";
    }
    private static Material CreateMaterial(Material source, string name)
    {
        // Copies the template's shader and settings, or starts from the Standard shader.
        var material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
        material.name = "vampirizm_coffin_" + name;
        material.mainTexture = Items.ItemVisuals.LoadTexture("tex_coffin_" + name, null);
        material.mainTextureScale = Vector2.one; material.mainTextureOffset = Vector2.zero;
        // Clears inherited detail maps so only the coffin texture shows.
        foreach (var property in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_MossTex" })
            if (material.HasProperty(property)) material.SetTexture(property, null);
        material.DisableKeyword("_NORMALMAP"); material.DisableKeyword("_EMISSION");
        if (material.HasProperty("_Color")) material.color = Color.white;
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        // "iron" parts get metallic 0.8 and gloss 0.45; every other material gets metallic 0 and
        // gloss 0.12.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", name == "iron" ? .8f : 0f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", name == "iron" ? .45f : .12f);
        return material;
    }
    /// <summary>
    /// The child takes the parent's layer and starts with an identity local transform, because
    /// worldPositionStays is false.
    /// </summary>
    private static GameObject Child(string name, Transform parent) { var child = new GameObject(name) { layer = parent.gameObject.layer }; child.transform.SetParent(parent, false); return child; }
    private static void AddColliders(Transform root)
    {
        // The outline in local X,Z: 0.66 wide at the foot (z = -1.15), 1.2 wide at z = 0.48, and
        // 0.84 wide at the head (z = 1.15).
        Vector2[] corners = { new(-.33f, -1.15f), new(.33f, -1.15f), new(.6f, .48f), new(.42f, 1.15f), new(-.42f, 1.15f), new(-.6f, .48f) };
        var floor = Child("coffin_floor", root).AddComponent<BoxCollider>();
        floor.center = new Vector3(0, .15f, 0); floor.size = new Vector3(.68f, .3f, 2.3f);
        for (int i = 0; i < corners.Length; i++)
        {
            // The modulo joins the last corner back to the first, closing the outline with six
            // walls.
            var a = corners[i]; var b = corners[(i + 1) % corners.Length];
            var wall = Child("coffin_wall_" + i, root);
            wall.transform.localPosition = new Vector3((a.x + b.x) * .5f, .5f, (a.y + b.y) * .5f);
            // The yaw turns the box's X axis along the edge. For the foot edge from (-0.33, -1.15)
            // to (0.33, -1.15), the angle is 0 and the length is 0.66.
            wall.transform.localRotation = Quaternion.Euler(0, -Mathf.Atan2(b.y - a.y, b.x - a.x) * Mathf.Rad2Deg, 0);
            // Each wall is the edge length long, 0.55 tall and 0.09 thick, centred at height 0.5.
            var collider = wall.AddComponent<BoxCollider>(); collider.size = new Vector3(Vector2.Distance(a, b), .55f, .09f);
        }
    }
}
internal static class CoffinRules
{
    internal const string WoodenPrefab = "VampirizmWoodenCoffin", VampirePrefab = "VampirizmVampireCoffin";
    internal const int WoodenComfort = 2, VampireComfort = 5, WoodenBlood = 15, VampireBlood = 55;
    /// <summary>
    /// Gives blood only on the step from sleeping to awake, for a living vampire. For example,
    /// (true, false, true, true, 55) gives 55; any other combination gives 0.
    /// </summary>
    internal static int WakeBlood(bool wasSleeping, bool sleeping, bool vampire, bool alive, int blood)
        => wasSleeping && !sleeping && vampire && alive ? blood : 0;
}
internal static class Coffins
{
    internal static void Register() => Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += AddPieces;
    private static void AddPieces()
    { Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= AddPieces;
        TryAdd(CoffinRules.WoodenPrefab, "wooden_coffin", CoffinRules.WoodenComfort, CoffinRules.WoodenBlood, new Jotunn.Configs.RequirementConfig("Wood", 7, 0, true));
        TryAdd(CoffinRules.VampirePrefab, "vampire_coffin", CoffinRules.VampireComfort, CoffinRules.VampireBlood,
            new Jotunn.Configs.RequirementConfig("ElderBark", 7, 0, true), new Jotunn.Configs.RequirementConfig("Iron", 4, 0, true), new Jotunn.Configs.RequirementConfig("Chain", 2, 0, true));
    }
    /// <summary>
    /// A failure is logged per coffin, so one bad coffin does not stop the other from registering.
    /// </summary>
    private static void TryAdd(string prefabName, string asset, int comfort, int blood, params Jotunn.Configs.RequirementConfig[] requirements)
    { try { Add(prefabName, asset, comfort, blood, requirements); } catch (Exception ex) { Plugin.Warn($"Could not register coffin {prefabName}: {ex}"); } }
    private static void Add(string prefabName, string asset, int comfort, int blood, params Jotunn.Configs.RequirementConfig[] requirements)
    {
        // Clones the vanilla "bed" prefab, so the Bed, Piece and WearNTear components used below
        // come from it.
        var piece = new Jotunn.Entities.CustomPiece(prefabName, "bed", new Jotunn.Configs.PieceConfig
        {
            Name = "$piece_vampirizm_" + asset, Description = "$piece_vampirizm_" + asset + "_description", PieceTable = "Hammer", Category = "Furniture",
            CraftingStation = "piece_workbench", Icon = Items.ItemVisuals.LoadIcon(asset), Requirements = requirements
        });
        var prefab = piece.PiecePrefab;
        // Bed comfort group with no comfort object.
        var pieceData = prefab.GetComponent<Piece>(); pieceData.m_comfort = comfort; pieceData.m_comfortGroup = Piece.ComfortGroup.Bed; pieceData.m_comfortObject = null;
        var coffin = prefab.AddComponent<CoffinBed>(); coffin.Blood = blood;
        // The CoffinBed is added before the model is built, so it stays on the prefab even if the
        // build fails; Lid is then null and there is no animation.
        try { CoffinModels.Build(prefab, asset, coffin); }
        catch (Exception ex) { Plugin.Warn("Using the vanilla bed model for " + prefabName + ": " + ex.Message); }
        // Raises the spawn point to 0.38 and turns it 180 degrees about Y.
        var bed = prefab.GetComponent<Bed>(); bed.m_spawnPoint.localPosition = new Vector3(0, .38f, 0); bed.m_spawnPoint.localRotation *= Quaternion.Euler(0, 180, 0);
        Jotunn.Managers.PieceManager.Instance.AddPiece(piece);
    }
}
