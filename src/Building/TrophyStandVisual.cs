/*
 * Seats a trophy model on a pedestal and drives the pedestal's lit or idle look. SetTrophy does
 * nothing until SetPresentation has supplied the pedestal renderer. It then orients the model,
 * scales it and centres it in the anchor's frame, recording a rest position. SetOccupied switches
 * the light, the glow particles and the gem emission only when the occupied state changes.
 * LateUpdate bobs the trophy around its rest position and falls back to idle once the model is
 * destroyed.
 */
using UnityEngine;

namespace Vampirizm.Building;

/// <summary>
/// Pedestal response to a directly mounted trophy item.
/// </summary>
internal sealed class TrophyStandVisual : MonoBehaviour
{
    private const float BobAmplitude = 0.03f;
    private const float BobPeriod = 5f;
    /// <summary>
    /// Bit tested against each offset's orientation flags to pick the wall-mount entry.
    /// </summary>
    private const int WallMountOrientation = 1;
    private const int GemMaterialSlot = 3;
    private static readonly Quaternion WallMountRotation = Quaternion.Euler(-90f, 180f, 0f);
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

    [SerializeField] private MeshRenderer _pedestal;
    [SerializeField] private Light _light;
    [SerializeField] private ParticleSystem _glow;
    private MaterialPropertyBlock _properties;
    private Transform _trophy;
    private Vector3 _restPosition;
    private float _mountedAt;
    private bool _occupied;

    internal void SetPresentation(MeshRenderer pedestal, Light light, ParticleSystem glow)
    {
        _pedestal = pedestal;
        _light = light;
        _glow = glow;
    }

    /// <summary>
    /// Apply the item's own wall orientation, then scale the trophy and seat it on
    /// the lowest point of its bounds.
    /// </summary>
    internal void SetTrophy(GameObject model, Transform anchor, ItemDrop.ItemData item)
    {
        if (_pedestal == null) return;
        _trophy = model != null ? model.transform : null;
        SetOccupied(_trophy != null);
        if (_trophy == null) return;

        ItemStand.OrientationSettings orientation = item?.m_shared.m_itemStandOffsets.Find(
            offset => ((int)offset.m_orientations & WallMountOrientation) != 0);
        Quaternion authored = orientation != null ? Quaternion.Euler(orientation.m_rotation) : Quaternion.identity;
        _trophy.localRotation = WallMountRotation * _trophy.localRotation * authored;

        _restPosition = Vector3.zero;
        if (TryGetBounds(model, anchor, out Bounds bounds))
        {
            float size = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            // The largest extent is compressed toward 0.75 m and clamped to 0.55–1 m. A 3 m trophy
            // gives 0.75·4^0.35 ≈ 1.22, clamped to 1, so the scale is 1/3. A 0.1 m trophy gives
            // about 0.37, raised to 0.55, so the scale is 5.5.
            float targetSize = Mathf.Clamp(
                0.75f * Mathf.Pow(size / 0.75f, 0.35f),
                0.55f,
                1f);
            float scale = targetSize / size;
            Vector3 pivot = _trophy.localPosition;
            // Scaling about the pivot moves every bounds point toward it by the same factor, so
            // the scaled centre and bottom follow without measuring again.
            Vector3 scaledCenter = pivot + (bounds.center - pivot) * scale;
            float scaledBottom = pivot.y + (bounds.min.y - pivot.y) * scale;
            _trophy.localScale *= scale;
            // Shifts the model so its scaled bounds centre lies over the anchor origin in x and z
            // and its lowest point sits at y zero.
            _restPosition = pivot - new Vector3(scaledCenter.x, scaledBottom, scaledCenter.z);
        }
        // Without usable bounds the model keeps its scale and is placed at the origin.
        _trophy.localPosition = _restPosition;
        _mountedAt = Time.time;
    }

    private void LateUpdate()
    {
        if (!_occupied) return;
        if (_trophy == null)
        {
            SetOccupied(false);
            return;
        }
        // The trophy itself rises and falls above the pedestal.
        float angle = (Time.time - _mountedAt) * (Mathf.PI * 2f / BobPeriod);
        // With a 0.03 m amplitude and a 5 s period, the trophy is 3 cm up 1.25 s after mounting.
        _trophy.localPosition = _restPosition + Vector3.up * (BobAmplitude * Mathf.Sin(angle));
    }

    private void SetOccupied(bool occupied)
    {
        // The early exit keeps the glow from being restarted by repeated calls with the same
        // state.
        if (_occupied == occupied) return;
        _occupied = occupied;
        if (_light != null) _light.enabled = occupied;
        if (_glow != null)
        {
            if (occupied) _glow.Play(false);
            else _glow.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (_pedestal == null) return;
        // Reading the block first keeps other properties on that material slot; only emission is
        // overwritten, 1.65 times the glow colour when occupied and IdleGlow otherwise.
        _properties ??= new MaterialPropertyBlock();
        _pedestal.GetPropertyBlock(_properties, GemMaterialSlot);
        _properties.SetColor(EmissionColor, TrophyStandModel.GlowColor * (occupied ? 1.65f : TrophyStandModel.IdleGlow));
        _pedestal.SetPropertyBlock(_properties, GemMaterialSlot);
    }

    private static bool TryGetBounds(GameObject model, Transform anchor, out Bounds combined)
    {
        combined = default;
        bool found = false;
        Matrix4x4 inverseAnchor = anchor.worldToLocalMatrix;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
        {
            if (!renderer.enabled) continue;
            Bounds local;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null) local = skinned.localBounds;
            else if (renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null) local = filter.sharedMesh.bounds;
            else continue;

            // Encapsulate the eight transformed corners in the anchor frame.
            Matrix4x4 toAnchor = inverseAnchor * renderer.localToWorldMatrix;
            Bounds box = new(toAnchor.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z);
                box.Encapsulate(toAnchor.MultiplyPoint3x4(corner));
            }
            if (IsFinite(box.min) && IsFinite(box.max))
            {
                if (found) combined.Encapsulate(box); else combined = box;
                found = true;
            }
        }
        // Fails when no renderer counted, or when the union is non-finite or no wider than 0.0001
        // on every axis, since SetTrophy divides by the largest extent.
        return found && IsFinite(combined.size) && Mathf.Max(combined.size.x, combined.size.y, combined.size.z) > 0.0001f;
    }

    private static bool IsFinite(Vector3 point) =>
        !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) &&
        !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z);
}
