// Stand-in for Valheim's building and effect components: CraftingStation, StationExtension, WearNTear, CircleProjector, EffectArea, TimedDestruction.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public GameObject m_areaMarker;
}

public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public bool m_stack;
}

public partial class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public GameObject m_snow;
    public GameObject m_snowWorn;
    public GameObject m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public GameObject[] m_fragmentRoots;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_burnable = true;
    public Vector3 m_comOffset = Vector3.zero;
    public EffectList m_destroyedEffect = new EffectList();

    /// <summary>Breaks the piece: plays its destroyed effect and removes it through the network scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        // hitData and blockDrop are ignored and nothing is dropped; Valheim's WearNTear also drops
        // the piece's resources unless blockDrop is set.
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
}

/// <summary>An area (its sphere collider) that gives heat, fire, a player base and so on to points inside it.</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    public float GetRadius()
    {
        SphereCollider sphere = GetComponent<SphereCollider>();
        return sphere != null ? sphere.radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z) : 0f;
    }

    /// <summary>The first active area of the type whose sphere holds the point (grown by radius).</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        // Only areas in this list with a sphere collider count, since any other collider shape
        // gives radius 0; Valheim's EffectArea finds areas through a physics overlap at the point.
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.enabled || !area.gameObject.activeInHierarchy || (area.m_type & type) == 0) continue;
            if (Vector3.Distance(point, area.transform.position) <= area.GetRadius() + radius) return area;
        }
        return null;
    }
}

/// <summary>Destroys its object after m_timeout seconds, on awake or when triggered.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;

    private void Awake()
    {
        if (m_triggerOnAwake) Trigger(m_timeout);
    }

    public void Trigger() => Trigger(m_timeout);

    private float m_destroyAt = -1f;

    public void Trigger(float timeout) => m_destroyAt = Time.time + timeout;

    private void Update()
    {
        if (m_destroyAt < 0f || Time.time < m_destroyAt) return;
        m_destroyAt = -1f;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            UnityEngine.Object.Destroy(gameObject);
    }
}
