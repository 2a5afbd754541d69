/*
 * Overlays a cloned copy of the animator's "GuardianPower" clip on a character's skeleton during
 * the blood-altar ritual, blending bone rotations only on top of the animator's own pose. Apply
 * runs once per frame after animation. It undoes its last overlay, samples the clip at a time set
 * by the ritual's lift and strike phases, and keeps the sampled rotations by a phase weight.
 * Restore puts captured rotations back on bones nothing else has touched since, and Destroy also
 * frees the clone.
 */
using Vampirizm.Configuration;
using UnityEngine;

namespace Vampirizm.Building;

internal sealed class BloodAltarRitualAnimation
{
    private struct Pose
    {
        internal Vector3 Position;
        internal Vector3 Scale;
        internal Quaternion Rotation;

        internal Pose(Transform bone)
        {
            Position = bone.localPosition;
            Rotation = bone.localRotation;
            Scale = bone.localScale;
        }
    }

    private readonly Animator _animator;
    private readonly AnimationClip _clip;
    private readonly Transform[] _bones;
    private readonly Pose[] _original;
    private readonly Pose[] _applied;
    private bool _posed;

    internal BloodAltarRitualAnimation(Animator animator)
    {
        _animator = animator;
        if (animator == null || animator.runtimeAnimatorController == null) return;
        foreach (AnimationClip outer in animator.runtimeAnimatorController.animationClips)
        {
            if (outer.name != "GuardianPower") continue;
            // Cloned so the rename and the cleared events affect only this copy, not the
            // controller's shared clip.
            _clip = Object.Instantiate(outer);
            _clip.name = "Blood altar GuardianPower";
            _clip.events = System.Array.Empty<AnimationEvent>();
            _bones = animator.GetComponentsInChildren<Transform>(true);
            _original = new Pose[_bones.Length];
            _applied = new Pose[_bones.Length];
            return;
        }
    }

    internal void Apply(float elapsed, AltarRitualConfig ritual)
    {
        Restore();
        if (_clip == null || _animator == null || elapsed < ritual.ChargeSeconds) return;

        float lift = Mathf.Clamp01((elapsed - ritual.ChargeSeconds) / ritual.LiftSeconds);
        float strike = Mathf.Clamp01((elapsed - ritual.StrikeAt) / ritual.SettleSeconds);
        // Clip time covers 0 to 0.35 during the lift, then 0.35 to 1 during the settle: strike 0.5
        // samples at 0.675 of the clip length.
        float time = strike > 0
            ? Mathf.Lerp(0.35f, 1, strike)
            : 0.35f * lift;
        // Fades in over the first 15% of the lift and out as strike rises: lift 0.075 before the
        // strike gives SmoothStep of 0.5, a weight of 0.5.
        float weight = Mathf.SmoothStep(0, 1, lift / 0.15f) * (1 - Mathf.SmoothStep(0, 1, strike));
        if (weight <= 0) return;

        for (int i = 0; i < _bones.Length; i++)
            if (_bones[i] != null) _original[i] = new Pose(_bones[i]);
        Transform root = _animator.transform.root;
        Pose rootPose = new(root);
        _clip.SampleAnimation(_animator.gameObject, time * _clip.length);
        // Any root motion from sampling is undone so the clip does not displace the character.
        root.localPosition = rootPose.Position;
        root.localRotation = rootPose.Rotation;
        root.localScale = rootPose.Scale;
        for (int i = 0; i < _bones.Length; i++)
        {
            Transform bone = _bones[i];
            if (bone == null) continue;
            bone.localPosition = _original[i].Position;
            bone.localScale = _original[i].Scale;
            // Positions and scales stay as captured; the animator's own object keeps its rotation,
            // and every other bone turns by weight toward the sampled rotation.
            bone.localRotation = bone == _animator.transform
                ? _original[i].Rotation
                : Quaternion.Slerp(_original[i].Rotation, bone.localRotation, weight);
            _applied[i] = new Pose(bone);
        }
        _posed = true;
    }

    internal void Restore()
    {
        if (!_posed) return;
        for (int i = 0; i < _bones.Length; i++)
        {
            Transform bone = _bones[i];
            // A bone more than 0.01 degrees off the applied rotation was rewritten after Apply, so
            // its new value is left in place.
            if (bone == null || Quaternion.Angle(bone.localRotation, _applied[i].Rotation) >= 0.01f) continue;
            bone.localRotation = _original[i].Rotation;
        }
        _posed = false;
    }

    internal void Destroy()
    {
        Restore();
        if (_clip != null) Object.Destroy(_clip);
    }
}
