/*
 * Layers a procedural attack pose onto a player's humanoid rig for several attack phases, then
 * undoes it before the next frame. Start records the phase, timing and an attack frame built from
 * the direction, and caches an event-free copy of a matching primary clip. Apply first restores
 * the previous frame's edits and advances the start time by any hit-stop. It ends the attack when
 * time runs out or the player dies, staggers or dodges, and plays a swing sound once; it then
 * binds the rig and runs either the secondary sweep or the primary strike. Every bone edit is
 * recorded in _applied with its local values before and after, so Restore can undo it.
 * UpdateTrails drives claw and body trails inside the trail window, and Clear destroys the cached
 * clip copies.
 */
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Visuals;
using Object = UnityEngine.Object;

namespace Vampirizm.Abilities
{
    internal sealed class BloodRageAnimation
    {
        /// <summary>
        /// Share of the full claw-aiming rotation given to a hand that carries a blade; in the
        /// primary strike, a hand without a blade uses 0.35 instead.
        /// </summary>
        private const float WristWeight = 0.6f;

        /// <summary>
        /// One undo record. Original and OriginalPosition are the local values before an edit, and
        /// Applied and AppliedPosition are the values just after it. Leg marks bones whose names
        /// contain Leg, Foot or Toe, so airborne sampling leaves them unrotated.
        /// </summary>
        private struct Bone
        {
            internal Transform Transform;
            internal Quaternion Original, Applied;
            internal Vector3 OriginalPosition, AppliedPosition, OriginalScale;
            internal bool Leg;
        }

        private readonly Player _player;
        /// <summary>
        /// Undo records in edit order. Restore walks the list backward, so a bone that was edited
        /// several times ends at its first original.
        /// </summary>
        private readonly List<Bone> _applied = new List<Bone>(128);
        private readonly BloodRageHitStop _hitStop = new BloodRageHitStop();
        /// <summary>
        /// Bones looked up by name under the bound root in Bind. Any of them is null if the rig
        /// lacks that name, and every user checks for null.
        /// </summary>
        private Transform _root, _hips, _spine, _spine1, _chest, _neck, _head;
        private Transform _leftShoulder, _rightShoulder, _leftUpLeg, _leftLeg, _leftFoot, _rightUpLeg, _rightLeg,
            _rightFoot;
        private Transform _leftArm, _leftForearm, _leftHand, _rightArm, _rightForearm, _rightHand, _leftFinger,
            _rightFinger;
        /// <summary>
        /// Apply pushes _start forward during hit-stop, so elapsed time measured from it pauses
        /// while the attack is frozen.
        /// </summary>
        private float _start, _duration;
        private int _phase;
        private Vector3 _direction;
        /// <summary>
        /// _attackFrame looks along the attack's forward, and all offsets, shifts and claw
        /// directions are given in it. _armFrame adds the body rotation and is used only for elbow
        /// bend hints.
        /// </summary>
        private Quaternion _attackFrame, _armFrame;
        /// <summary>
        /// Hand positions at attack start, relative to the player center, rotated into the attack
        /// frame and raised by 1.1. The first 20% of a procedural strike blends from them toward
        /// the hand goals.
        /// </summary>
        private Vector3 _rightEntry, _leftEntry;
        private bool _hasHandEntry, _active;
        private bool _sounded;
        private bool _trailsActive;
        private ParticleSystem _bodyTrail;
        private BloodRageClawTrail _rightClaws, _leftClaws;
        private Animator _animator;
        private Transform[] _bodyBones;
        private bool[] _legBones;
        private AnimationClip _source;
        /// <summary>
        /// Maps each controller clip to its instantiated copy, so each clip is copied once until
        /// Clear destroys the copies.
        /// </summary>
        private readonly Dictionary<AnimationClip, AnimationClip> _clips = new Dictionary<AnimationClip, AnimationClip>();

        /// <summary>
        /// Returns the first controller clip whose name matches the primary clip name for the
        /// phase. It returns null for phase 2, for the secondary phase and when there is no
        /// animator or controller; the primary strike then falls back to the procedural pose.
        /// </summary>
        internal static AnimationClip FindSource(Animator animator, int phase)
        {
            if (phase == 2 || phase == BloodRageCombatRules.Secondary || animator == null || animator.runtimeAnimatorController == null) return null;
            string name = BloodRageCombatRules.PrimaryClipName(phase);
            foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
                if (clip.name == name) return clip;
            return null;
        }

        /// <summary>
        /// True from Start until _duration has elapsed since the shifted _start. Apply also clears
        /// _active when the attack is interrupted.
        /// </summary>
        internal bool Playing => _active && Time.time - _start < _duration;
        internal bool PrimaryPlaying => Playing && _phase != BloodRageCombatRules.Secondary;

        /// <summary>
        /// Fraction of the attack played, or 1 when not playing. Example: start 10, duration 0.5
        /// and time 10.2 give 0.4.
        /// </summary>
        private float Progress => Playing ? Mathf.Clamp01((Time.time - _start) / _duration) : 1f;
        /// <summary>
        /// Phases below 3 get 55% of the stroke.
        /// </summary>
        internal float WingStroke =>
            Playing
                ? BloodRagePresentationRules.WingStroke(_phase, Progress) * (_phase >= 3 ? 1f : 0.55f)
                : 0f;
        internal float Accent => Playing ? BloodRagePresentationRules.Accent(_phase, Progress) : 0f;

        internal BloodRageAnimation(Player player) { _player = player; }

        /// <summary>
        /// The attack frame must exist before CaptureHandEntry, which works in it. Hands are
        /// captured as currently posed, before Restore undoes edits that are still in place. If no
        /// hands are bound yet, nothing is captured and ApplyPrimary captures later.
        /// </summary>
        internal void Start(int phase, float duration, float start, Vector3 direction)
        {
            _phase = phase;
            _duration = duration;
            _start = start;
            _direction = direction;
            _active = true;
            _attackFrame = Quaternion.LookRotation(BloodRageMotion.Forward(direction, _player.transform.forward));
            _armFrame = _attackFrame;
            _hasHandEntry = false;
            if (phase != BloodRageCombatRules.Secondary) CaptureHandEntry();
            Restore();
            _sounded = false;
            _hitStop.Clear();
            StopTrails();
            _animator = _player.GetComponentInChildren<Animator>();
            AnimationClip clip = FindSource(_animator, phase);
            _source = null;
            // A cache hit sets _source directly. On a miss the clip is copied, renamed and
            // stripped of its animation events, then cached.
            if (clip != null && !_clips.TryGetValue(clip, out _source))
            {
                _source = Object.Instantiate(clip);
                _source.name = "BloodRage " + clip.name;
                _source.events = System.Array.Empty<AnimationEvent>();
                _clips.Add(clip, _source);
            }
        }

        /// <summary>
        /// Called per frame. Starting with Restore keeps edits from stacking: each call rebuilds
        /// the pose on top of whatever the bones hold after undoing the last frame.
        /// </summary>
        internal void Apply()
        {
            Restore();
            if (!_active) return;
            _start += _hitStop.Advance(Time.time);
            // raw is not clamped here. The primary path clamps it, while the secondary path gets
            // it as is, below 1.
            float raw = (Time.time - _start) / _duration;
            if (raw >= 1f || _player.IsDead() || _player.IsStaggering() || _player.InDodge())
            {
                _active = false;
                StopTrails();
                return;
            }

            bool heavy = _phase == BloodRageCombatRules.Secondary;
            // The sound plays once per attack, when progress first reaches the trail start. If
            // that frame is already past the trail end, no sound plays, and _sounded still stops
            // any retry.
            if (!_sounded && raw >= BloodRageCombatRules.TrailStart(_phase))
            {
                _sounded = true;
                if (raw <= BloodRageCombatRules.TrailEnd(_phase))
                {
                    Vector3 point = _player.GetCenterPoint();
                    if (heavy)
                    {
                        EffectSpawner.SpawnLocalSound("sfx_sword_swing", point, 1f);
                        if (GameCamera.instance != null) GameCamera.instance.AddShake(point, 10f, 1.5f, false);
                    }
                    else
                        EffectSpawner.SpawnLocalSound("sfx_sword_swing", point, _phase == 3 ? 1f : 0.85f);
                }
            }

            // Stops trails at the window's end even if UpdateTrails is not called this frame.
            if (_trailsActive && raw >= BloodRageCombatRules.TrailEnd(_phase)) StopTrails();
            // Without a body model root there is nothing to pose, so trails stop and the frame
            // stays unposed.
            if (!EnsureRig()) { StopTrails(); return; }
            if (heavy) ApplySecondary(raw);
            else ApplyPrimary(Mathf.Clamp01(raw));
        }

        /// <summary>
        /// Rebinds whenever the body model's root bone differs from the bound one. The old hand
        /// entry is dropped because it was read from the previous rig's bones.
        /// </summary>
        private bool EnsureRig()
        {
            VisEquipment equipment = _player.GetComponent<VisEquipment>();
            Transform root = equipment != null && equipment.m_bodyModel != null ? equipment.m_bodyModel.rootBone : null;
            if (root == null) return false;
            if (_root != root)
            {
                StopTrails();
                Bind(root, equipment);
                _hasHandEntry = false;
            }

            return true;
        }

        /// <summary>
        /// Collects the skinned bones plus the ancestors of the root, stopping before the
        /// animator's transform or the player transform. This lets SamplePrimary undo what clip
        /// sampling writes to those in-between transforms.
        /// </summary>
        private void Bind(Transform root, VisEquipment equipment)
        {
            _root = root;
            var bones = new List<Transform>(equipment.m_bodyModel.bones);
            // With no animator, the comparison is against null, so the walk stops only at the
            // player transform or the top of the hierarchy.
            for (Transform bone = root;
                 bone != null && bone != _animator?.transform;
                 bone = bone.parent)
            {
                if (bone == _player.transform) break;
                if (!bones.Contains(bone)) bones.Add(bone);
            }

            _bodyBones = bones.ToArray();
            _legBones = new bool[_bodyBones.Length];
            for (int i = 0; i < _bodyBones.Length; i++)
            {
                // Null slots get an empty name, so they are never flagged as legs.
                string name = _bodyBones[i] == null ? "" : _bodyBones[i].name;
                _legBones[i] = name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toe");
            }
            _hips = Find("Hips");
            _spine = Find("Spine");
            _spine1 = Find("Spine1");
            _chest = Find("Spine2");
            _neck = Find("Neck");
            _head = Find("Head");
            _leftShoulder = Find("LeftShoulder");
            _rightShoulder = Find("RightShoulder");
            _leftUpLeg = Find("LeftUpLeg");
            _leftLeg = Find("LeftLeg");
            _rightUpLeg = Find("RightUpLeg");
            _rightLeg = Find("RightLeg");
            _leftFoot = Find("LeftFoot");
            _rightFoot = Find("RightFoot");
            _leftArm = Find("LeftArm");
            _leftForearm = Find("LeftForeArm");
            _leftHand = Find("LeftHand");
            _rightArm = Find("RightArm");
            _rightForearm = Find("RightForeArm");
            _rightHand = Find("RightHand");
            _leftFinger = FingerBase(_leftHand);
            _rightFinger = FingerBase(_rightHand);
        }

        /// <summary>
        /// Picks the hand's first child whose name contains Middle, otherwise its first child, or
        /// null if the hand has none. Wrist uses the hand-to-this-child vector as the direction to
        /// aim.
        /// </summary>
        private static Transform FingerBase(Transform hand)
        {
            if (hand == null) return null;
            Transform first = null;
            foreach (Transform child in hand)
            {
                if (child.name.Contains("Middle")) return child;
                if (first == null) first = child;
            }

            return first;
        }

        /// <summary>
        /// Heavy sweep. The active envelope fades in over the first 12% and fades out from the
        /// trail end to 1; Mathf.SmoothStep clamps, so it is 1 in between. Example: trail end 0.6
        /// and t 0.8 give (0.8-0.6)/0.4 = 0.5, a smoothstep of 0.5, so active is 0.5.
        /// </summary>
        private void ApplySecondary(float t)
        {
            float sweep = BloodRageMotion.SecondarySweepProgress(t);
            const float fadeIn = 0.12f;
            float end = BloodRageCombatRules.TrailEnd(_phase);
            float active = Mathf.SmoothStep(0f, 1f, t / fadeIn) * (1f - Mathf.SmoothStep(0f, 1f, (t - end) / (1f - end)));
            // Foot poses are read before any hip or leg edit, so Plant can pull the feet back to
            // where the animator put them.
            Vector3 left = _leftFoot != null ? _leftFoot.position : Vector3.zero, right = _rightFoot != null ? _rightFoot.position : Vector3.zero;
            Quaternion leftRotation = _leftFoot != null ? _leftFoot.rotation : Quaternion.identity, rightRotation = _rightFoot != null ? _rightFoot.rotation : Quaternion.identity;
            // Runs from -1 at the start of the sweep to 1 at its end; sweep 0.25 gives -0.5. Hips,
            // spine, shoulders and head turn by multiples of it, in degrees about the attack
            // frame's axes.
            float lateral = Mathf.Lerp(-1f, 1f, sweep);
            Shift(_hips, Vector3.down * (0.07f * active));
            Offset(_hips, new Vector3(lateral * 9f, 0f, 0f), active);
            // On the ground the feet stay planted; in the air the legs get fixed tuck angles that
            // ease with the sweep.
            if (_player.IsOnGround())
            {
                Plant(_leftUpLeg, _leftLeg, _leftFoot, left, leftRotation, -1f, active);
                Plant(_rightUpLeg, _rightLeg, _rightFoot, right, rightRotation, 1f, active);
            }
            else
            {
                Offset(_leftUpLeg, new Vector3(Mathf.Lerp(-26f, 12f, sweep), 0f, -6f), active);
                Offset(_rightUpLeg, new Vector3(Mathf.Lerp(-18f, 18f, sweep), 0f, 6f), active);
                Offset(_leftLeg, new Vector3(Mathf.Lerp(48f, 20f, sweep), 0f, 0f), active);
                Offset(_rightLeg, new Vector3(Mathf.Lerp(38f, 14f, sweep), 0f, 0f), active);
            }
            Offset(_spine, new Vector3(lateral * 7f, 0f, 0f), active);
            Offset(_spine1, new Vector3(lateral * 7f, 0f, 0f), active);
            Offset(_chest, new Vector3(Mathf.Lerp(-16f, 25f, sweep), 0f, 0f), active);
            Offset(_rightShoulder, new Vector3(0f, -lateral * 10f, -8f), active);
            Offset(_leftShoulder, new Vector3(0f, lateral * 10f, 8f), active);
            Offset(_head, new Vector3(-lateral * 16f, 0f, 0f), active);
            // Only the elbow bend hints use this tilted frame; hand goals and claw directions
            // still use the attack frame.
            _armFrame = _attackFrame * Quaternion.Euler(lateral * 23f, 0f, 0f);
            BloodRageMotion.Hands(_phase, Mathf.Clamp01(t), out Vector3 rightGoal, out Vector3 leftGoal);
            Arm(_rightArm, _rightForearm, _rightHand, rightGoal, 1f, active);
            Arm(_leftArm, _leftForearm, _leftHand, leftGoal, -1f, active);
            // Claws start pointing slightly up (0.3) and end pointing down (-0.7) across the
            // sweep, always forward in the attack frame.
            Vector3 clawDirection = _attackFrame * new Vector3(0f, Mathf.Lerp(.3f, -.7f, sweep), 1f);
            Wrist(_rightHand, _rightFinger, clawDirection, active * WristWeight);
            Wrist(_leftHand, _leftFinger, clawDirection, active * WristWeight);
        }

        /// <summary>
        /// Outside the trail window, while not playing, with missing claw lists or with no graphics
        /// device, any running trails stop. On the first call inside the window, a secondary attack
        /// also starts a body trail. Claw trails are created lazily and fed the claw transforms
        /// every call.
        /// </summary>
        internal void UpdateTrails(IReadOnlyList<Transform> rightClaws, IReadOnlyList<Transform> leftClaws)
        {
            float progress = Progress;
            if (!Playing || rightClaws == null || leftClaws == null ||
                progress < BloodRageCombatRules.TrailStart(_phase) ||
                progress >= BloodRageCombatRules.TrailEnd(_phase) ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                if (_trailsActive) StopTrails();
                return;
            }

            bool strong = _phase >= 3;
            if (!_trailsActive)
            {
                _trailsActive = true;
                if (_phase == BloodRageCombatRules.Secondary)
                {
                    _bodyTrail = DashTrailEffect.Play(_player.transform, Vector3.up * .9f, 1.4f, 10f,
                        new Color(.55f, .015f, .045f, .25f), false, false);
                    if (_bodyTrail != null)
                    {
                        ParticleSystemRenderer renderer = _bodyTrail.GetComponent<ParticleSystemRenderer>();
                        renderer.sharedMaterial = BloodRageActivationEffect.SmokeMaterial(BloodSplashEffect.GetMaterial());
                        // Keeps smoke particles small on screen.
                        renderer.minParticleSize = 0f;
                        renderer.maxParticleSize = 0.04f;
                    }
                }
            }

            // A right claw trail runs with a source clip or in any phase but 1. The left one runs
            // with a source clip, in phase 1 or in phase 3 and up, which matches the blade hands
            // in ApplyPrimary.
            if ((_source != null || _phase != 1) && rightClaws.Count > 0)
            {
                if (_rightClaws == null) _rightClaws = BloodRageClawTrail.Create(strong);
                _rightClaws?.Sample(rightClaws);
            }

            if ((_source != null || _phase == 1 || strong) && leftClaws.Count > 0)
            {
                if (_leftClaws == null) _leftClaws = BloodRageClawTrail.Create(strong);
                _leftClaws?.Sample(leftClaws);
            }
        }

        /// <summary>
        /// With a source clip, the clip is sampled and blended by PrimaryWeight. Otherwise the pose
        /// comes from BloodRageStrikeRules and is applied as offsets, foot planting and arm inverse
        /// kinematics.
        /// </summary>
        private void ApplyPrimary(float t)
        {
            if (_source != null)
            {
                SamplePrimary(t, PrimaryWeight(t));
                return;
            }

            if (!_hasHandEntry) CaptureHandEntry();
            float weight = BloodRageStrikeRules.PoseWeight(t);
            bool grounded = _player.IsOnGround();
            // Read before the hip shift moves the legs, for the same reason as in ApplySecondary.
            Vector3 left = _leftFoot != null ? _leftFoot.position : Vector3.zero, right = _rightFoot != null ? _rightFoot.position : Vector3.zero;
            Quaternion leftRotation = _leftFoot != null ? _leftFoot.rotation : Quaternion.identity, rightRotation = _rightFoot != null ? _rightFoot.rotation : Quaternion.identity;

            StrikePose pose = BloodRageStrikeRules.Pose(_phase, t);
            _armFrame = _attackFrame * BloodRageMotion.BodyRotation(pose, weight);
            Shift(_hips, new Vector3(pose.HipsSide, pose.HipsDrop, 0f) * weight);
            Offset(_hips, new Vector3(pose.HipsPitch, pose.HipsYaw, pose.HipsRoll), weight);
            if (grounded)
            {
                Offset(_leftUpLeg, new Vector3(pose.ThighCounterPitch, pose.ThighCounterYaw, 0f), weight);
                Offset(_rightUpLeg, new Vector3(pose.ThighCounterPitch, pose.ThighCounterYaw, 0f), weight);
                // A negative Lead makes the left leg the lead leg.
                Transform leadThigh = pose.Lead < 0 ? _leftUpLeg : _rightUpLeg, leadLeg = pose.Lead < 0 ? _leftLeg : _rightLeg;
                Transform rearThigh = pose.Lead < 0 ? _rightUpLeg : _leftUpLeg, rearLeg = pose.Lead < 0 ? _rightLeg : _leftLeg;
                Offset(leadThigh, new Vector3(pose.LeadThighPitch, 0f, 0f), weight);
                Offset(leadLeg, new Vector3(pose.LeadKneeBend, 0f, 0f), weight);
                Offset(rearThigh, new Vector3(pose.RearThighPitch, 0f, 0f), weight);
                Offset(rearLeg, new Vector3(pose.RearKneeBend, 0f, 0f), weight);
                // After the thigh and knee offsets, Plant re-aims each thigh and shin so the foot
                // returns, by weight, to its position from before the hips moved.
                Plant(_leftUpLeg, _leftLeg, _leftFoot, left, leftRotation, -1f, weight);
                Plant(_rightUpLeg, _rightLeg, _rightFoot, right, rightRotation, 1f, weight);
            }
            Offset(_spine, new Vector3(pose.SpinePitch, pose.SpineYaw, 0f), weight);
            Offset(_spine1, new Vector3(pose.Spine1Pitch, pose.Spine1Yaw, 0f), weight);
            Offset(_chest, new Vector3(pose.ChestPitch, pose.ChestYaw, 0f), weight);
            Offset(_rightShoulder, new Vector3(0f, pose.RightShoulderYaw, pose.RightShoulderRoll), weight);
            Offset(_leftShoulder, new Vector3(0f, pose.LeftShoulderYaw, pose.LeftShoulderRoll), weight);
            Offset(_neck, new Vector3(0f, pose.NeckYaw, 0f), weight);
            Offset(_head, new Vector3(pose.HeadPitch, pose.HeadYaw, 0f), weight);

            BloodRageMotion.Hands(_phase, t, out Vector3 rightGoal, out Vector3 leftGoal);
            // Over the first 20% the goals slide from the entry poses. At t 0.1, t/0.2 is 0.5 and
            // the smoothstep gives 0.5, so each goal lies halfway.
            if (_hasHandEntry && t < 0.2f)
            {
                float amount = Mathf.SmoothStep(0f, 1f, t / 0.2f);
                rightGoal = Vector3.Lerp(_rightEntry, rightGoal, amount);
                leftGoal = Vector3.Lerp(_leftEntry, leftGoal, amount);
            }
            // Blade hands aim the claws along the strike direction at WristWeight; the other hand
            // points along its arm's travel at 0.35.
            bool rightBlade = _phase != 1, leftBlade = _phase == 1 || _phase >= 3;
            Arm(_rightArm, _rightForearm, _rightHand, rightGoal, 1f, weight);
            Arm(_leftArm, _leftForearm, _leftHand, leftGoal, -1f, weight);
            float upward, sweepZ;
            BloodRageStrikeRules.ClawDirection(_phase, out upward, out sweepZ);
            Vector3 direction = _attackFrame * new Vector3(0f, upward, sweepZ),
                travel = _armFrame * new Vector3(0f, 0.25f, 1f);
            Wrist(_rightHand, _rightFinger, rightBlade ? direction : travel, weight * (rightBlade ? WristWeight : 0.35f));
            Wrist(_leftHand, _leftFinger, leftBlade ? direction : travel, weight * (leftBlade ? WristWeight : 0.35f));
        }

        /// <summary>
        /// Uses the same conversion as TryPrimaryHands: hand minus player center, rotated into the
        /// attack frame, plus 1.1 up.
        /// </summary>
        private void CaptureHandEntry()
        {
            if (_rightHand == null || _leftHand == null) return;
            Quaternion inverse = Quaternion.Inverse(_attackFrame);
            Vector3 center = _player.GetCenterPoint();
            _rightEntry = inverse * (_rightHand.position - center) + Vector3.up * 1.1f;
            _leftEntry = inverse * (_leftHand.position - center) + Vector3.up * 1.1f;
            _hasHandEntry = true;
        }

        /// <summary>
        /// Fades in over the first 6% and out from the trail end to 1. Example: t 0.03 gives t/0.06
        /// = 0.5, a smoothstep of 0.5, so before the trail end the weight is 0.5.
        /// </summary>
        private float PrimaryWeight(float t)
        {
            float end = BloodRageCombatRules.TrailEnd(_phase);
            return Mathf.SmoothStep(0f, 1f, t / 0.06f) * (1f - Mathf.SmoothStep(0f, 1f, (t - end) / (1f - end)));
        }

        /// <summary>
        /// Samples the clip at any progress to read where the hands would be, then undoes only the
        /// records this call added in finally. This leaves the current frame's pose intact even if
        /// an exception is thrown. It returns false with zero vectors for the secondary attack,
        /// with no clip or rig, or with a missing hand.
        /// </summary>
        internal bool TryPrimaryHands(float progress, out Vector3 right, out Vector3 left)
        {
            right = left = Vector3.zero;
            if (_phase == BloodRageCombatRules.Secondary || _source == null || !EnsureRig() || _rightHand == null || _leftHand == null) return false;
            int first = _applied.Count;
            try
            {
                SamplePrimary(progress, PrimaryWeight(progress));
                Quaternion inverse = Quaternion.Inverse(_attackFrame);
                Vector3 center = _player.GetCenterPoint();
                right = inverse * (_rightHand.position - center) + Vector3.up * 1.1f;
                left = inverse * (_leftHand.position - center) + Vector3.up * 1.1f;
                return true;
            }
            finally { Restore(first); }
        }

        /// <summary>
        /// Every body bone is recorded before sampling because SampleAnimation writes the whole
        /// hierarchy. The player and animator transforms are put back afterward, since the clip may
        /// move them. Each bone then keeps only a rotation blended from its original by weight,
        /// with position and scale reset; airborne leg bones keep weight 0.
        /// </summary>
        private void SamplePrimary(float progress, float weight)
        {
            if (_source == null || _animator == null || _bodyBones == null || weight <= 0f) return;
            bool grounded = _player.IsOnGround();
            int first = _applied.Count;
            for (int i = 0; i < _bodyBones.Length; i++)
                if (_bodyBones[i] != null)
                    _applied.Add(new Bone { Transform = _bodyBones[i], Original = _bodyBones[i].localRotation, Leg = _legBones[i],
                        OriginalPosition = _bodyBones[i].localPosition, OriginalScale = _bodyBones[i].localScale });
            Vector3 playerPosition = _player.transform.position, basePosition = _animator.transform.localPosition,
                playerScale = _player.transform.localScale, baseScale = _animator.transform.localScale;
            Quaternion playerRotation = _player.transform.rotation, baseRotation = _animator.transform.localRotation;
            _source.SampleAnimation(_animator.gameObject, progress * _source.length);
            _player.transform.SetPositionAndRotation(playerPosition, playerRotation);
            _player.transform.localScale = playerScale;
            _animator.transform.localPosition = basePosition;
            _animator.transform.localRotation = baseRotation;
            _animator.transform.localScale = baseScale;
            for (int i = first; i < _applied.Count; i++)
            {
                Bone touched = _applied[i];
                float legWeight = !grounded && touched.Leg ? 0f : weight;
                touched.Transform.localRotation = Quaternion.Slerp(touched.Original, touched.Transform.localRotation, legWeight);
                touched.Transform.localPosition = touched.OriginalPosition;
                touched.Transform.localScale = touched.OriginalScale;
                // Records the values after the edit so Restore can tell whether another system
                // changed the bone since.
                touched.Applied = touched.Transform.localRotation;
                touched.AppliedPosition = touched.Transform.localPosition;
                _applied[i] = touched;
            }
        }

        /// <summary>
        /// Returns the first transform with an exact name match, searching the whole hierarchy
        /// under the root, inactive objects included.
        /// </summary>
        private Transform Find(string name)
        {
            foreach (Transform bone in _root.GetComponentsInChildren<Transform>(true))
                if (bone.name == name) return bone;
            return null;
        }

        /// <summary>
        /// Sets the world rotation, then records local rotation and position before and after the
        /// change.
        /// </summary>
        private void Save(Transform bone, Quaternion rotation)
        {
            var touched = new Bone { Transform = bone, Original = bone.localRotation, OriginalPosition = bone.localPosition };
            bone.rotation = rotation;
            touched.Applied = bone.localRotation;
            touched.AppliedPosition = bone.localPosition;
            _applied.Add(touched);
        }

        /// <summary>
        /// The angles are Euler degrees in the attack frame. Conjugating by the frame turns that
        /// rotation into world space, and it is then applied on top of the bone's world rotation.
        /// Weight slerps from no rotation; near-zero angles are skipped.
        /// </summary>
        private void Offset(Transform bone, Vector3 angles, float weight)
        {
            if (bone == null || angles.sqrMagnitude < 0.0001f) return;
            Quaternion frame = _attackFrame;
            Quaternion local = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(angles), weight);
            Save(bone, frame * local * Quaternion.Inverse(frame) * bone.rotation);
        }

        /// <summary>
        /// Moves the bone in world space by an offset given in the attack frame. The rotation is
        /// recorded as unchanged, so Restore sets it back to the same value.
        /// </summary>
        private void Shift(Transform bone, Vector3 offset)
        {
            if (bone == null || offset.sqrMagnitude < 0.000001f) return;
            var touched = new Bone { Transform = bone, Original = bone.localRotation, Applied = bone.localRotation, OriginalPosition = bone.localPosition };
            bone.position += _attackFrame * offset;
            touched.AppliedPosition = bone.localPosition;
            _applied.Add(touched);
        }

        /// <summary>
        /// Side is -1 for left and +1 for right. The knee hint points forward in the attack frame
        /// and slightly outward; afterward the foot rotation is slerped back toward its captured
        /// rotation.
        /// </summary>
        private void Plant(Transform upper, Transform lower, Transform foot, Vector3 position, Quaternion rotation,
            float side, float weight)
        {
            if (upper == null || lower == null || foot == null || weight <= 0f) return;
            Limb(upper, lower, foot, position, _attackFrame * new Vector3(side * .08f, 0f, 1f), weight);
            Save(foot, Quaternion.Slerp(foot.rotation, rotation, weight));
        }

        /// <summary>
        /// BloodRageMotion.WorldPoint turns the local goal into world space. The elbow hint points
        /// toward the arm's side and slightly back in the arm frame.
        /// </summary>
        private void Arm(Transform upper, Transform lower, Transform hand, Vector3 localGoal, float side, float weight)
        {
            if (upper == null || lower == null || hand == null) return;
            Vector3 goal = BloodRageMotion.WorldPoint(_player, localGoal, _direction);
            Vector3 bend = _armFrame * new Vector3(side, 0f, -.3f);
            Limb(upper, lower, hand, goal, bend, weight);
        }

        /// <summary>
        /// Two-bone solver. The reach is clamped so the triangle can close. Example: bones of 0.3
        /// and 0.25 with a goal 0.7 away clamp to 0.54. The knee then lies 0.2955 along the axis
        /// and about 0.052 out toward the bend side.
        /// </summary>
        private void Limb(Transform upper, Transform lower, Transform hand, Vector3 goal, Vector3 bend, float weight)
        {
            Vector3 first = goal - upper.position;
            float firstLength = Vector3.Distance(upper.position, lower.position);
            float secondLength = Vector3.Distance(lower.position, hand.position);
            if (firstLength < 0.01f || secondLength < 0.01f || first.sqrMagnitude < 0.0001f) return;
            float distance = Mathf.Clamp(first.magnitude, Mathf.Abs(firstLength - secondLength) + 0.01f, firstLength + secondLength - 0.01f);
            Vector3 axis = first.normalized;
            Vector3 side = Vector3.ProjectOnPlane(bend, axis);
            // If the hint is parallel to the reach axis, the solver falls back to the limb's
            // current bend, and then to a cross product with the attack frame's up.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.ProjectOnPlane(lower.position - upper.position, axis);
            if (side.sqrMagnitude < 0.0001f) side = Vector3.Cross(axis, _attackFrame * Vector3.up);
            side.Normalize();
            goal = upper.position + axis * distance;
            // Despite its name, this is the distance along the axis from the upper joint to the
            // knee's foot point, found from the law of cosines.
            float cosine = (firstLength * firstLength - secondLength * secondLength + distance * distance) / (2f * distance);
            Vector3 knee = upper.position + axis * cosine + side * Mathf.Sqrt(Mathf.Max(0f, firstLength * firstLength - cosine * cosine));
            // The upper bone is rotated first, which moves its children, so the second aim uses
            // the lower and hand positions after that rotation.
            Quaternion aim = Quaternion.FromToRotation(lower.position - upper.position, knee - upper.position) * upper.rotation;
            Save(upper, Quaternion.Slerp(upper.rotation, aim, weight));
            aim = Quaternion.FromToRotation(hand.position - lower.position, goal - lower.position) * lower.rotation;
            Save(lower, Quaternion.Slerp(lower.rotation, aim, weight));
        }

        /// <summary>
        /// Turns the hand so that the vector to the finger base points along the claw direction,
        /// partly, by weight.
        /// </summary>
        private void Wrist(Transform hand, Transform finger, Vector3 clawDirection, float weight)
        {
            if (hand == null || finger == null || weight <= 0f) return;
            Vector3 from = finger.position - hand.position;
            if (from.sqrMagnitude < .000001f || clawDirection.sqrMagnitude < .000001f) return;
            Quaternion aim = Quaternion.FromToRotation(from, clawDirection) * hand.rotation;
            Save(hand, Quaternion.Slerp(hand.rotation, aim, weight));
        }

        internal void Restore() { Restore(0); }

        /// <summary>
        /// Walks records from newest down to first. A rotation or position goes back to its
        /// original only if it still equals the recorded applied value, so changes made by other
        /// systems after this hook survive. Scale is not restored here.
        /// </summary>
        private void Restore(int first)
        {
            for (int i = _applied.Count - 1; i >= first; i--)
            {
                Bone bone = _applied[i];
                // Other humanoid systems may animate after this hook. Only unchanged bones need restore.
                if (bone.Transform != null)
                {
                    if (Quaternion.Angle(bone.Transform.localRotation, bone.Applied) < 0.01f)
                        bone.Transform.localRotation = bone.Original;
                    if ((bone.Transform.localPosition - bone.AppliedPosition).sqrMagnitude < .000001f)
                        bone.Transform.localPosition = bone.OriginalPosition;
                }
            }

            _applied.RemoveRange(first, _applied.Count - first);
        }

        /// <summary>
        /// Stops both claw trails and the body trail and drops them, so the next window creates
        /// fresh ones.
        /// </summary>
        private void StopTrails()
        {
            _trailsActive = false;
            if (_rightClaws != null) _rightClaws.Stop();
            if (_leftClaws != null) _leftClaws.Stop();
            _rightClaws = _leftClaws = null;
            DashTrailEffect.Stop(_bodyTrail);
            _bodyTrail = null;
        }

        /// <summary>
        /// A freeze starts only while an attack is active.
        /// </summary>
        internal void FreezeFrame(float duration)
        {
            if (_active) _hitStop.Begin(Time.time, duration);
        }

        /// <summary>
        /// Full teardown. _source is nulled because it refers to one of the cached copies that are
        /// destroyed below.
        /// </summary>
        internal void Clear()
        {
            Restore();
            _active = false;
            _source = null;
            _hasHandEntry = false;
            _hitStop.Clear();
            StopTrails();
            foreach (AnimationClip clip in _clips.Values)
                if (clip != null) Object.Destroy(clip);
            _clips.Clear();
        }
    }
}
