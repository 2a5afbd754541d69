/*
 * Dresses a player in Blood Rage while Update is called with active set. It builds claws on distal
 * finger bones, wings on the upper spine, an ember aura with a light, additive glint overlays on
 * body and armour, and bone proportions. All of these are rebuilt whenever the body renderer or
 * mesh changes. Each frame runs in order: activation pose, caller's attack pose, proportions,
 * finger curl, wings, aura, then attachment placement, so attachments follow posed bones. Bone
 * rotations and scales are restored only while they still hold the applied values. Any exception
 * tears everything down until the next inactive call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Vampirizm.Visuals
{
    internal sealed class BloodRageVisual
    {
        private readonly Player _player;
        private readonly BloodRageProportions _proportions;
        /// <summary>
        /// Up to three claw roots per hand, in trail priority order, passed to trailPose while
        /// visible.
        /// </summary>
        private Transform[] _rightTrailClaws;
        private Transform[] _leftTrailClaws;
        /// <summary>
        /// True once the activation burst has played for this activation; only Clear(true) resets
        /// it.
        /// </summary>
        private bool _wasActive;
        /// <summary>
        /// Tip offset in a claw root's local space. ClawMesh ends the claw here, and claw trails
        /// sample this point.
        /// </summary>
        internal static readonly Vector3 ClawTip = new(0f, -0.045f, 0.15f);
        /// <summary>
        /// Wing pivot in wing mesh space; its x is mirrored for each side.
        /// </summary>
        private static readonly Vector3 WingRoot = new(0.1f, -0.04f, -0.08f);
        /// <summary>
        /// Private Humanoid fields read by reflection. A non-null value in either one blocks the
        /// activation and finger poses.
        /// </summary>
        private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
        private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");
        /// <summary>
        /// Armour instance fields. RefreshGlints accepts either a single GameObject or a
        /// List&lt;GameObject&gt; from each.
        /// </summary>
        private static readonly FieldInfo[] ArmorFields =
        {
            AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances"),
            AccessTools.Field(typeof(VisEquipment), "m_legItemInstances"),
            AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance")
        };
        private const float ActivationDuration = 1.25f;
        private readonly List<GameObject> _objects = new();
        private readonly List<Mesh> _meshes = new();
        private readonly List<Attachment> _attachments = new();
        private readonly List<FingerPose> _fingerPoses = new();
        private readonly List<ActivationPose> _activationPoses = new();
        private ParticleSystem _aura;
        private Light _rageLight;
        /// <summary>
        /// A value of ActivationDuration means no windup is in progress, until the first visible
        /// activation resets it to 0.
        /// </summary>
        private float _activationTime = ActivationDuration;
        private SkinnedMeshRenderer _body;
        private Mesh _bodyMesh;
        private Material _ivory;
        private Material _wing;
        private Material _glint;
        private Texture2D _glintTexture;
        /// <summary>
        /// Maps each source renderer to its glint overlay renderer.
        /// </summary>
        private readonly Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> _glints = new();
        private SoftReference<Material> _glintTemplate;
        /// <summary>
        /// Set as soon as a valid soft reference is taken. Clear then releases it, and EnsureGlint
        /// never retries, even if loading failed.
        /// </summary>
        private bool _holdsTemplate;
        /// <summary>
        /// Latched on an exception; only an inactive Update clears it.
        /// </summary>
        private bool _failed;
        private float _refreshAt;
        private Mesh _wingMesh;
        /// <summary>
        /// Rest vertices and normals of the wing mesh, plus the buffers UpdateWings rewrites each
        /// frame.
        /// </summary>
        private Vector3[] _wingRest, _wingVertices, _wingRestNormals, _wingNormals;
        /// <summary>
        /// Smoothed motion inputs: speed runs 0–1, turn and lift run -1–1. _wingPhase is the flap
        /// angle in radians.
        /// </summary>
        private float _wingReach, _wingPhase, _wingSpeed, _wingTurn, _wingLift;
        private const float WingJumpDuration = 0.65f;
        private Vector3 _lastPosition;
        private Vector3 _lastForward;
        private bool _hasWingMotion;
        private bool _wingJumpPending;
        /// <summary>
        /// 1 marks no jump in progress. Any value at or above WingJumpDuration gives the idle wing
        /// curve.
        /// </summary>
        private float _wingJumpTime = 1f;

        internal BloodRageVisual(Player player)
        {
            _player = player;
            _proportions = new BloodRageProportions(player);
        }

        /// <summary>
        /// active false tears everything down. attackPose lets the caller pose bones after the
        /// activation pose and before proportions. trailPose receives the right and left trail
        /// claws, or nulls whenever they are hidden or unavailable.
        /// </summary>
        internal void Update(bool active, Action attackPose = null,
            Action<IReadOnlyList<Transform>, IReadOnlyList<Transform>> trailPose = null)
        {
            // Clearing _failed here lets the next activation try again after an error.
            if (!active) { trailPose?.Invoke(null, null); Clear(); _failed = false; return; }
            // Skipped when there is no graphics device.
            if (_failed || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                trailPose?.Invoke(null, null);
                return;
            }
            VisEquipment equipment = _player.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body = equipment != null ? equipment.m_bodyModel : null;
            if (body == null || body.sharedMesh == null)
            {
                // With no body yet, only proportions are undone; built objects stay for when the
                // body returns.
                _proportions.Restore();
                trailPose?.Invoke(null, null);
                return;
            }
            try
            {
                // A swapped renderer or mesh invalidates every bone reference. Clear(false) keeps
                // _wasActive and the activation timer, so rebuilding does not replay the burst.
                if (_body != body || _bodyMesh != body.sharedMesh)
                {
                    Clear(false);
                    _body = body;
                    _bodyMesh = body.sharedMesh;
                    Build();
                }
                // Hidden when the body is not rendered, or the player is invisible or in bat form.
                // Built objects stay but are switched off.
                bool visible = body.enabled && !body.forceRenderingOff && body.gameObject.activeInHierarchy
                    && !Networking.VampireNetwork.IsInvisible(_player)
                    && !Networking.VampireNetwork.IsBatForm(_player);
                // The burst and windup start on the first visible frame of an activation, which
                // may come later than the activation itself.
                if (!_wasActive && visible)
                {
                    _wasActive = true;
                    _activationTime = 0f;
                    BloodRageActivationEffect.Play(_player);
                }
                // UpdateActivationPose first restores last frame's offsets, so offsets never stack
                // from frame to frame.
                UpdateActivationPose(visible);
                attackPose?.Invoke();
                if (visible) _proportions.Apply(); else _proportions.Restore();
                UpdateFingerPose(visible);
                UpdateWings(visible);
                UpdateAura(visible);
                foreach (Attachment attachment in _attachments)
                {
                    if (attachment.Root == null || attachment.Bone == null) continue;
                    // The root's scale is the inverse of the bone's world scale. For uniform scale
                    // this cancels proportion scaling, so claws and wings keep their built size:
                    // lossy 1.1 gives 0.909. Zero scales are floored at 0.0001.
                    Vector3 scale = attachment.Bone.lossyScale;
                    attachment.Root.localScale = new Vector3(1f / Mathf.Max(Mathf.Abs(scale.x), 0.0001f),
                        1f / Mathf.Max(Mathf.Abs(scale.y), 0.0001f), 1f / Mathf.Max(Mathf.Abs(scale.z), 0.0001f));
                    // Claws are placed by UpdateClaw. Wings copy the bone position, with a fixed
                    // rotation offset from AttachmentRotation.
                    if (attachment.Finger)
                    {
                        UpdateClaw(attachment);
                    }
                    else
                    {
                        attachment.Root.SetPositionAndRotation(attachment.Bone.position,
                            attachment.Bone.rotation * attachment.BoneRotation);
                    }
                    attachment.Root.gameObject.SetActive(visible);
                }
                trailPose?.Invoke(visible ? _rightTrailClaws : null, visible ? _leftTrailClaws : null);
                EnsureGlint();
                // Glint targets are re-scanned every 0.5 s of unscaled time. Clear sets _refreshAt
                // to 0, so the first frame after a rebuild scans at once.
                if (Time.unscaledTime >= _refreshAt)
                {
                    _refreshAt = Time.unscaledTime + 0.5f;
                    RefreshGlints(equipment);
                }
                foreach (KeyValuePair<SkinnedMeshRenderer, SkinnedMeshRenderer> pair in _glints)
                {
                    if (pair.Value == null) continue;
                    // An overlay shows only while its source renders the same mesh. Bounds and
                    // blend-shape weights are copied every frame so the overlay deforms with its
                    // source.
                    bool match = visible && pair.Key != null && pair.Key.enabled && !pair.Key.forceRenderingOff
                        && pair.Key.gameObject.activeInHierarchy && pair.Key.sharedMesh != null
                        && pair.Key.sharedMesh == pair.Value.sharedMesh;
                    pair.Value.gameObject.SetActive(match);
                    if (match)
                    {
                        pair.Value.localBounds = pair.Key.localBounds;
                        for (int index = 0; index < pair.Key.sharedMesh.blendShapeCount; index++)
                            pair.Value.SetBlendShapeWeight(index, pair.Key.GetBlendShapeWeight(index));
                    }
                }
                float activation = Abilities.BloodRagePresentationRules.ActivationWeight(_activationTime);
                if (_glint != null)
                {
                    // Glint red rises with activation, a 3 rad/s pulse and the combat accent; with
                    // activation and accent at 0 and the pulse at its midpoint, red is 0.85. Green
                    // and blue grow only with accent.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 3f);
                    float accent = _player.GetComponent<Core.VampireController>()?.BloodRage?.Combat.VisualAccent ?? 0f;
                    _glint.SetColor("_Color", new Color(0.75f + activation * 0.9f + pulse * 0.2f + accent * 0.8f,
                        0.012f + accent * 0.025f, 0.035f + accent * 0.045f, 1f));
                    // Scrolls the stripe mask at 0.45 texture units per second, wrapped into 0–1,
                    // so one pass takes about 2.2 s.
                    _glint.SetTextureOffset("_MainTex", new Vector2(0f, Mathf.Repeat(-Time.time * 0.45f, 1f)));
                }
                // Capped at ActivationDuration, the value that marks the windup as finished.
                _activationTime = Mathf.Min(_activationTime + Time.deltaTime, ActivationDuration);
            }
            catch (Exception error)
            {
                // On failure, no trail claws are handed back, all changes are undone, and the
                // visual stays disabled until an inactive Update.
                trailPose?.Invoke(null, null);
                Clear();
                _failed = true;
                Plugin.Warn("Blood Rage visuals unavailable: " + error.Message);
            }
        }

        /// <summary>
        /// Needs _body and _bodyMesh set. Without any shared material, only proportions are bound.
        /// </summary>
        private void Build()
        {
            _proportions.Bind(_body);
            if (_body.sharedMaterials.Length == 0)
            {
                return;
            }
            // Both materials are copies of the body's first material, with textures removed and a
            // flat colour.
            _ivory = SurfaceMaterial(_body.sharedMaterials[0], "BloodRageClaws", new Color(0.88f, 0.76f, 0.64f));
            _wing = SurfaceMaterial(_body.sharedMaterials[0], "BloodRageWings", new Color(0.16f, 0.012f, 0.025f));
            BindClaws();
            // Wings and the torso pose use Spine2, else Spine1, else the root bone.
            Transform spine = Array.Find(_body.bones, bone => bone != null && bone.name == "Spine2")
                ?? Array.Find(_body.bones, bone => bone != null && bone.name == "Spine1") ?? _body.rootBone;
            // The spine pose goes first because UpdateActivationPose gives _activationPoses[0] its
            // own torso curve.
            AddActivationPose(spine, Vector3.zero);
            AddActivationPose(Array.Find(_body.bones, bone => bone != null && bone.name == "Head"),
                new Vector3(-22f, 0f, 0f));
            AddActivationPose(Array.Find(_body.bones, bone => bone != null && bone.name == "LeftArm"),
                new Vector3(-18f, -12f, -44f));
            AddActivationPose(Array.Find(_body.bones, bone => bone != null && bone.name == "RightArm"),
                new Vector3(-18f, 12f, 44f));
            // Wings baked from the game's Bat prefab are preferred; procedural wings are the
            // fallback.
            if (!AttachBatWings(spine))
            {
                Plugin.Warn("Blood Rage: bat wing mesh unavailable; using procedural wings.");
                AttachWings(spine, WingsMesh());
            }
            BuildAura();
        }

        /// <summary>
        /// Finds distal finger bones and gives all of them one shared claw mesh. It adds finger
        /// curl poses only on the meshes named body and bodyfem, then picks each hand's trail
        /// claws.
        /// </summary>
        private void BindClaws()
        {
            HashSet<Transform> distalBones = new();
            Animator animator = _player.GetComponentInChildren<Animator>();
            if (animator != null && animator.isHuman)
            {
                foreach (HumanBodyBones slot in new[]
                {
                    HumanBodyBones.LeftThumbDistal, HumanBodyBones.LeftIndexDistal, HumanBodyBones.LeftMiddleDistal,
                    HumanBodyBones.LeftRingDistal, HumanBodyBones.LeftLittleDistal, HumanBodyBones.RightThumbDistal,
                    HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleDistal, HumanBodyBones.RightRingDistal,
                    HumanBodyBones.RightLittleDistal
                })
                {
                    Transform bone = animator.GetBoneTransform(slot);
                    if (bone != null) distalBones.Add(bone);
                }
            }
            if (distalBones.Count == 0)
            {
                // Name fallback for rigs without a humanoid avatar. '_' and '.' are stripped, and
                // last segments are names ending in '3' or 'distal', e.g. 'LeftHandIndex3'.
                foreach (Transform bone in _body.rootBone.GetComponentsInChildren<Transform>(true))
                {
                    string lowerName = bone.name.ToLowerInvariant().Replace("_", "").Replace(".", "");
                    bool finger = lowerName.Contains("thumb") || lowerName.Contains("index")
                        || lowerName.Contains("middle") || lowerName.Contains("ring") || lowerName.Contains("pinky")
                        || lowerName.Contains("little") || lowerName.Contains("finger");
                    if (finger && (lowerName.EndsWith("3") || lowerName.EndsWith("distal"))) distalBones.Add(bone);
                }
            }
            Transform[] bones = _body.bones;
            Transform FindBone(HumanBodyBones slot, string name)
                => (animator != null && animator.isHuman ? animator.GetBoneTransform(slot) : null)
                ?? Array.Find(bones, bone => bone != null && bone.name == name);
            // Bind poses are inverse bone-to-mesh matrices, so inverting each gives that bone's
            // rest matrix in mesh space. The loop stops at the shorter of the two arrays.
            Matrix4x4[] restInverse = _bodyMesh.bindposes;
            Dictionary<Transform, Matrix4x4> rest = new();
            for (int index = 0; index < Mathf.Min(bones.Length, restInverse.Length); index++)
                if (bones[index] != null) rest[bones[index]] = restInverse[index].inverse;
            Transform leftHand = FindBone(HumanBodyBones.LeftHand, "LeftHand");
            Transform rightHand = FindBone(HumanBodyBones.RightHand, "RightHand");
            Vector3 leftUp = HandUp(rest, leftHand,
                FindBone(HumanBodyBones.LeftIndexProximal, "LeftHandIndex1"),
                FindBone(HumanBodyBones.LeftLittleProximal, "LeftHandPinky1"), true);
            Vector3 rightUp = HandUp(rest, rightHand,
                FindBone(HumanBodyBones.RightIndexProximal, "RightHandIndex1"),
                FindBone(HumanBodyBones.RightLittleProximal, "RightHandPinky1"), false);
            Mesh mesh = ClawMesh();
            // A claw on a bone under neither hand gets no palm direction, and UpdateClaw falls
            // back to the claw's own stored up.
            foreach (Transform distal in distalBones)
            {
                Transform hand = leftHand != null && distal.IsChildOf(leftHand) ? leftHand
                    : rightHand != null && distal.IsChildOf(rightHand) ? rightHand : null;
                Vector3 palm = hand == null ? Vector3.zero : hand == leftHand ? leftUp : rightUp;
                Vector3 anchor = ClawAnchor(distal, rest);
                AttachClaw(distal, mesh, anchor, hand, palm);
                // A non-zero palm means HandUp found the hand in rest, so rest[hand] exists. The
                // palm is converted to mesh space and negated for AddFingerPose.
                if ((_bodyMesh.name == "body" || _bodyMesh.name == "bodyfem") && palm.sqrMagnitude > 0f)
                    AddFingerPose(distal, anchor, hand, -rest[hand].MultiplyVector(palm), rest);
            }
            if (distalBones.Count == 0)
            {
                Plugin.Warn("Blood Rage: no distal finger bones found; claws unavailable on this model.");
            }
            _rightTrailClaws = TrailClaws(rightHand);
            _leftTrailClaws = TrailClaws(leftHand);
        }

        /// <summary>
        /// Returns the palm normal in the hand's rest local space. across runs from the index
        /// knuckle to the little knuckle, and fingers from the wrist to their midpoint. The cross
        /// order is swapped for the left hand so mirrored hands give the same side of the palm. Any
        /// missing bone or rest matrix gives zero.
        /// </summary>
        private static Vector3 HandUp(Dictionary<Transform, Matrix4x4> rest, Transform hand,
            Transform index, Transform little, bool left)
        {
            if (hand == null || index == null || little == null || !rest.TryGetValue(hand, out Matrix4x4 handPose)
                || !rest.TryGetValue(index, out Matrix4x4 indexPose) || !rest.TryGetValue(little, out Matrix4x4 littlePose))
                return Vector3.zero;
            Vector3 across = ((Vector3)(littlePose.GetColumn(3) - indexPose.GetColumn(3))).normalized;
            Vector3 fingers = ((Vector3)((indexPose.GetColumn(3) + littlePose.GetColumn(3)) * 0.5f
                - handPose.GetColumn(3))).normalized;
            Vector3 up = left ? Vector3.Cross(across, fingers) : Vector3.Cross(fingers, across);
            return handPose.inverse.MultiplyVector(up).normalized;
        }

        /// <summary>
        /// Returns the fingertip offset in the finger bone's space. It uses a non-zero '_end' child
        /// position if present. Otherwise it takes the parent-to-finger step, from rest matrices
        /// when both exist, as the last segment's length and direction. A parentless bone gets 3 cm
        /// along its up axis.
        /// </summary>
        private static Vector3 ClawAnchor(Transform finger, Dictionary<Transform, Matrix4x4> rest)
        {
            foreach (Transform child in finger)
                if (child.name.EndsWith("_end", StringComparison.OrdinalIgnoreCase)
                    && child.localPosition != Vector3.zero)
                    return child.localPosition;
            if (finger.parent == null) return finger.InverseTransformVector(finger.up * 0.03f);
            return rest.TryGetValue(finger, out Matrix4x4 current) && rest.TryGetValue(finger.parent, out Matrix4x4 parent)
                ? -current.inverse.MultiplyPoint3x4(parent.GetColumn(3))
                : -finger.InverseTransformPoint(finger.parent.position);
        }

        /// <summary>
        /// The ember emitter sits under the player at 0.85 m and simulates in local space, so
        /// embers travel with the player. It is tracked in _objects for Clear. About 14 embers per
        /// second live 0.6–1 s and drift up through negative gravity.
        /// </summary>
        private void BuildAura()
        {
            Material material = BloodRageActivationEffect.SmokeMaterial(Abilities.BloodSplashEffect.GetMaterial());
            if (material == null) return;
            GameObject emitter = new("BloodRageEmbers");
            emitter.transform.SetParent(_player.transform, false);
            emitter.transform.localPosition = Vector3.up * 0.85f;
            _objects.Add(emitter);
            _aura = emitter.AddComponent<ParticleSystem>();
            _aura.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = _aura.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.055f);
            main.startColor = new Color(1.4f, 0.025f, 0.07f, 0.65f);
            main.maxParticles = 32;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.08f);
            ParticleSystem.EmissionModule emission = _aura.emission;
            emission.rateOverTime = 14f;
            ParticleSystem.ShapeModule shape = _aura.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.55f;
            ParticleSystem.ColorOverLifetimeModule colors = _aura.colorOverLifetime;
            colors.enabled = true;
            Gradient gradient = new();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            colors.color = new ParticleSystem.MinMaxGradient(gradient);
            ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.minParticleSize = 0f;
            renderer.maxParticleSize = 0.025f;
            // Created dark; UpdateAura drives the intensity.
            _rageLight = emitter.AddComponent<Light>();
            _rageLight.type = LightType.Point;
            _rageLight.color = new Color(1f, 0.015f, 0.045f);
            _rageLight.range = 3f;
            _rageLight.shadows = LightShadows.None;
            _rageLight.intensity = 0f;
        }

        private void UpdateAura(bool visible)
        {
            if (_aura == null) return;
            _aura.gameObject.SetActive(visible);
            // Stopping with clear removes live embers at once when the aura is hidden.
            if (!visible) { _aura.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); return; }
            if (!_aura.isPlaying) _aura.Play();
            // flicker is (0.5+0.5·sin(5.5t))³, which lies in 0–1 and stays low most of the time.
            // The light idles near 0.25 with brief peaks of 0.43, plus 0.75 times the combat
            // accent.
            float flicker = Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.time * 5.5f), 3f);
            float accent = _player.GetComponent<Core.VampireController>()?.BloodRage?.Combat.VisualAccent ?? 0f;
            _rageLight.intensity = 0.25f + flicker * 0.18f + accent * 0.75f;
        }

        /// <summary>
        /// Builds the glint material once, after the asset manager is ready, from a copy of the
        /// BloodLightning_Splat material. The copy gets a diagonal stripe mask and additive
        /// blending.
        /// </summary>
        private void EnsureGlint()
        {
            if (_glint != null || _holdsTemplate || !AssetManager.Instance.IsReady()) return;
            _glintTemplate = AssetManager.Instance.GetSoftReference<Material>("BloodLightning_Splat");
            if (!_glintTemplate.IsValid) return;
            _holdsTemplate = true;
            if (_glintTemplate.Load() != LoadResult.Succeeded) return;
            _glint = new(_glintTemplate.Asset) { name = "BloodRageGlint" };
            _glint.shaderKeywords = Array.Empty<string>();
            const int size = 64;
            _glintTexture = new(size, size, TextureFormat.RGBA32, false) { name = "BloodRageGlintMask" };
            _glintTexture.wrapMode = TextureWrapMode.Repeat;
            _glintTexture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Stripes run along x + y: period is the position within each 64-texel repeat,
                    // and distance is the gap to the nearest stripe. Brightness falls from 1 to
                    // the 0.07 floor by distance 0.18. So x + y = 0 gives 1, and x + y = 16
                    // (distance 0.25) gives 0.07.
                    float period = Mathf.Repeat((x + y) / (float)size, 1f);
                    float distance = Mathf.Min(period, 1f - period);
                    float edge = Mathf.Pow(Mathf.Clamp01(1f - distance / 0.18f), 3f);
                    float value = 0.07f + edge * 0.93f;
                    pixels[y * size + x] = new Color(value, value, value, 1f);
                }
            _glintTexture.SetPixels(pixels);
            _glintTexture.Apply(false, true);
            _glint.SetTexture("_MainTex", _glintTexture);
            _glint.SetTextureScale("_MainTex", Vector2.one);
            _glint.SetFloat("_EmissionEnabled", 0f);
            _glint.SetFloat("_SoftParticlesEnabled", 0f);
            _glint.SetFloat("_CameraFadingEnabled", 0f);
            _glint.SetFloat("_DistortionEnabled", 0f);
            _glint.SetFloat("_ColorMode", 0f);
            _glint.SetFloat("_Mode", 4f);
            _glint.SetInt("_BlendOp", 0);
            // One/One blending adds the glint over what is already drawn, with no depth writes;
            // back faces are culled.
            _glint.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _glint.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _glint.SetInt("_ZWrite", 0);
            _glint.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
            _glint.EnableKeyword("_ALPHABLEND_ON");
            _glint.SetOverrideTag("RenderType", "Transparent");
            _glint.renderQueue = 3000;
        }

        /// <summary>
        /// Clones source and clears every texture except _MainTex, which becomes plain white, so
        /// the listed colour properties set the look. The normal-map keyword is disabled because
        /// its texture is gone.
        /// </summary>
        private static Material SurfaceMaterial(Material source, string name, Color color)
        {
            Material material = new(source) { name = name };
            foreach (string property in material.GetTexturePropertyNames())
                material.SetTexture(property, property == "_MainTex" ? Texture2D.whiteTexture : null);
            foreach (string property in new[] { "_Color", "_SkinColor", "_SkinColor1", "_SkinColor2" })
                if (material.HasProperty(property)) material.SetColor(property, color);
            material.DisableKeyword("_NORMALMAP");
            return material;
        }

        /// <summary>
        /// Child of bone on the body's layer, recorded in _objects for Clear.
        /// </summary>
        private Transform AttachMesh(string name, Transform bone, Mesh mesh, Material material)
        {
            GameObject attached = new(name) { layer = _body.gameObject.layer };
            _objects.Add(attached);
            attached.transform.SetParent(bone, false);
            attached.AddComponent<MeshFilter>().sharedMesh = mesh;
            attached.AddComponent<MeshRenderer>().sharedMaterial = material;
            return attached.transform;
        }

        /// <summary>
        /// tip is the fingertip offset in the bone's space. Up stores a direction perpendicular to
        /// it, used by UpdateClaw as the fallback roll: the bone's forward projected, or its right
        /// when forward is nearly parallel.
        /// </summary>
        private void AttachClaw(Transform bone, Mesh mesh, Vector3 tip, Transform hand, Vector3 handUp)
        {
            Vector3 up = tip != Vector3.zero ? tip.normalized : Vector3.up;
            Vector3 tangent = Vector3.ProjectOnPlane(Vector3.forward, up);
            if (tangent.sqrMagnitude < 0.001f) tangent = Vector3.ProjectOnPlane(Vector3.right, up);
            _attachments.Add(new Attachment { Root = AttachMesh("BloodRageClaw", bone, mesh, _ivory),
                Bone = bone, Hand = hand, Finger = true, Tip = tip, Up = tangent.normalized, HandUp = handUp });
        }

        /// <summary>
        /// Aims the claw along the current finger direction and seats it 8 mm short of the
        /// fingertip. TransformVector includes bone scale, so the seat follows a rescaled finger.
        /// Roll comes from the palm normal projected perpendicular to the claw, or from the stored
        /// bone-space up when there is no hand or the two are nearly parallel.
        /// </summary>
        private static void UpdateClaw(Attachment claw)
        {
            Vector3 scaled = claw.Bone.TransformVector(claw.Tip);
            float length = scaled.magnitude;
            Vector3 forward = length > 0.00001f ? scaled / length : claw.Bone.up;
            Vector3 up = claw.Hand != null ? Vector3.ProjectOnPlane(claw.Hand.TransformDirection(claw.HandUp), forward) : Vector3.zero;
            if (up.sqrMagnitude < 0.001f) up = claw.Bone.TransformDirection(claw.Up);
            claw.Root.SetPositionAndRotation(claw.Bone.position + forward * Mathf.Max(0f, length - 0.008f),
                Quaternion.LookRotation(forward, up));
        }

        /// <summary>
        /// Keeps rest vertices and normals and allocates the buffers UpdateWings writes. _wingReach
        /// is the span from pivot to widest vertex, at least 1 cm. MarkDynamic is set because the
        /// vertices change every frame.
        /// </summary>
        private void AttachWings(Transform spine, Mesh mesh)
        {
            _attachments.Add(new Attachment { Root = AttachMesh("BloodRageWings", spine, mesh, _wing),
                Bone = spine, BoneRotation = AttachmentRotation(spine) });
            _wingMesh = mesh;
            _wingRest = mesh.vertices;
            _wingRestNormals = mesh.normals;
            _wingVertices = new Vector3[_wingRest.Length];
            _wingNormals = new Vector3[_wingRestNormals.Length];
            _wingReach = Mathf.Max(mesh.bounds.extents.x - WingRoot.x, 0.01f);
            mesh.MarkDynamic();
        }

        /// <summary>
        /// Returns at most three claw roots of this hand, ordered index, middle, ring, other,
        /// thumb, then by name. The array is empty when the hand is missing or has no claws.
        /// </summary>
        private Transform[] TrailClaws(Transform hand)
        {
            List<Attachment> claws = new();
            foreach (Attachment item in _attachments)
                if (item.Finger && hand != null && item.Hand == hand) claws.Add(item);
            claws.Sort((a, b) => TrailFingerPriority(a.Bone.name).CompareTo(TrailFingerPriority(b.Bone.name)) != 0
                ? TrailFingerPriority(a.Bone.name).CompareTo(TrailFingerPriority(b.Bone.name))
                : string.CompareOrdinal(a.Bone.name, b.Bone.name));
            Transform[] result = new Transform[Mathf.Min(3, claws.Count)];
            for (int index = 0; index < result.Length; index++) result[index] = claws[index].Root;
            return result;
        }

        /// <summary>
        /// 'index' gives 0, 'middle' 1, 'ring' 2, 'thumb' 4, and any other name 3. AddFingerPose
        /// also uses this to adjust curl angles.
        /// </summary>
        private static int TrailFingerPriority(string name)
        {
            name = name.ToLowerInvariant();
            if (name.Contains("index")) return 0;
            if (name.Contains("middle")) return 1;
            if (name.Contains("ring")) return 2;
            return name.Contains("thumb") ? 4 : 3;
        }

        /// <summary>
        /// The offset makes bone.rotation times it equal the player's rotation at build time
        /// whenever the bone is at its bind pose. Wings therefore face the player's way and then
        /// follow the bone's deviation from rest. A bone outside the skin uses its current rotation
        /// instead.
        /// </summary>
        private Quaternion AttachmentRotation(Transform bone)
        {
            int index = Array.IndexOf(_body.bones, bone);
            Matrix4x4[] inverse = _bodyMesh.bindposes;
            Quaternion target = index >= 0 && index < inverse.Length
                ? _body.transform.rotation * inverse[index].inverse.rotation : bone.rotation;
            return Quaternion.Inverse(target) * _player.transform.rotation;
        }

        /// <summary>
        /// Only sets a flag; UpdateWings starts the jump stroke on its next visible frame.
        /// </summary>
        internal void OnJump() => _wingJumpPending = true;

        /// <summary>
        /// Deforms the wing mesh on the CPU each frame. Smoothed speed, turn and lift, a running
        /// flap, a jump stroke and the activation sweep become per-side rotations, applied to every
        /// rest vertex about the mirrored pivot.
        /// </summary>
        private void UpdateWings(bool visible)
        {
            if (_wingMesh == null) return;
            Vector3 position = _player.transform.position;
            Vector3 forward = _player.transform.forward;
            float delta = Time.deltaTime;
            bool airborne = !_player.IsOnGround() && !_player.IsSwimming() && !_player.IsAttached();
            // On the first frame, or while hidden, the motion baseline is reset so no velocity
            // spike appears when the wings show again.
            if (!_hasWingMotion || !visible) { _lastPosition = position; _lastForward = forward;
                _hasWingMotion = true; _wingSpeed = _wingTurn = _wingLift = 0f; _wingJumpTime = 1f; }
            if (!visible) { _wingJumpPending = false; return; }
            if (delta <= 0f) return;
            if (_wingJumpPending) { _wingJumpTime = 0f; _wingJumpPending = false; }
            Vector3 velocity = position - _lastPosition;
            // A move of 2 m or more in one frame (4 when squared) counts as a teleport, and
            // velocity is treated as zero.
            Vector3 measuredVelocity = velocity.sqrMagnitude < 4f ? velocity / delta : Vector3.zero;
            // Frame-rate independent smoothing: at 60 fps about 0.125 of the gap is closed each
            // frame.
            float follow = 1f - Mathf.Exp(-8f * delta);
            // Speed is horizontal speed over 6 m/s, turn is yaw degrees per second over 180, and
            // lift is vertical speed over 5 m/s.
            _wingSpeed = Mathf.Lerp(_wingSpeed,
                Mathf.Clamp01(new Vector2(measuredVelocity.x, measuredVelocity.z).magnitude / 6f), follow);
            _wingTurn = Mathf.Lerp(_wingTurn, Mathf.Clamp(Vector3.SignedAngle(_lastForward, forward, Vector3.up)
                / delta / 180f, -1f, 1f), follow);
            _wingLift = Mathf.Lerp(_wingLift, Mathf.Clamp(measuredVelocity.y / 5f, -1f, 1f), follow);
            _lastPosition = position;
            _lastForward = forward;
            _wingJumpTime = Mathf.Min(_wingJumpTime + delta, 1f);
            // The jump stroke lasts 0.65 s: lift ramps from 0 to 32° by 20%, swings to -42° by
            // 55%, then settles to 0. flapCurve peaks mid-jump and is 0 at rest, where jump stays
            // at 1.
            float jump = Mathf.Clamp01(_wingJumpTime / WingJumpDuration);
            float jumpLift = jump < 0.2f ? Mathf.SmoothStep(0f, 32f, jump / 0.2f)
                : jump < 0.55f ? Mathf.SmoothStep(32f, -42f, (jump - 0.2f) / 0.35f)
                : Mathf.SmoothStep(-42f, 0f, (jump - 0.55f) / 0.45f);
            float flapCurve = Mathf.Sin(jump * Mathf.PI);
            // Flap frequency is 2.8 rad/s, plus 4.5 at full speed and 2 when airborne. Amplitude
            // is 14°, plus 14 at full speed and 14 more when airborne.
            _wingPhase = Mathf.Repeat(_wingPhase + delta
                * (2.8f + _wingSpeed * 4.5f + (airborne ? 2f : 0f)),
                Mathf.PI * 2);
            float flap = Mathf.Sin(_wingPhase) * (14f + _wingSpeed * 14f + (airborne ? 14f : 0f));
            // The sweep is zero until 26% of the windup, then runs one full ±42° sine cycle that
            // ends at 0 when the windup completes.
            float windup = Mathf.Clamp01(_activationTime / ActivationDuration);
            float release = Abilities.BloodRagePresentationRules.Release(_activationTime);
            float activationSweep = Mathf.Sin(Mathf.Clamp01((windup - 0.26f) / 0.74f) * Mathf.PI * 2f) * 42f;
            float accentStroke = _player.GetComponent<Core.VampireController>()?.BloodRage?.Combat.VisualWingStroke ?? 0f;
            for (int index = 0; index < _wingRest.Length; index++)
            {
                Vector3 rest = _wingRest[index];
                // Vertices left of x = 0 belong to the left wing. Rotations are mirrored by side
                // so both wings move symmetrically, and reach, 0 at the pivot and 1 at the tip,
                // adds up to 20° more at the tips.
                float side = rest.x < 0f ? -1f : 1f;
                Vector3 pivot = new(side * WingRoot.x, WingRoot.y, WingRoot.z);
                float reach = Mathf.Clamp01((Mathf.Abs(rest.x) - WingRoot.x) / _wingReach);
                float pitch = (1f - release) * 65f + 12f + reach * 20f + _wingSpeed * 18f + side * _wingTurn * 14f
                    - flapCurve * 16f - accentStroke * 28f;
                float roll = 8f + activationSweep + (flap - _wingLift * 10f) * (1f - flapCurve) * (1f - Mathf.Abs(accentStroke) * 0.7f)
                    + jumpLift + side * _wingTurn * 9f - accentStroke * 30f;
                Quaternion rotation = Quaternion.Euler(0f, side * pitch, side * roll);
                _wingVertices[index] = pivot + rotation * (rest - pivot);
                // Normals are rotated with their vertices wherever rest normals exist.
                if (index < _wingRestNormals.Length) _wingNormals[index] = rotation * _wingRestNormals[index];
            }
            _wingMesh.vertices = _wingVertices;
            if (_wingNormals.Length == _wingVertices.Length) _wingMesh.normals = _wingNormals;
            _wingMesh.RecalculateBounds();
        }

        private void AddActivationPose(Transform bone, Vector3 angles)
        {
            if (bone != null) _activationPoses.Add(new ActivationPose { Bone = bone, Angles = angles });
        }

        /// <summary>
        /// A bone is reverted only if it still holds last frame's applied rotation, within 0.01°.
        /// If the animator already rewrote it, that value stands.
        /// </summary>
        private void RestoreActivationPose()
        {
            for (int index = _activationPoses.Count - 1; index >= 0; index--)
            {
                ActivationPose pose = _activationPoses[index];
                if (pose.HasApplied && pose.Bone != null && Quaternion.Angle(pose.Bone.localRotation, pose.Applied) < 0.01f)
                    pose.Bone.localRotation = pose.Original;
                pose.HasApplied = false;
            }
        }

        /// <summary>
        /// Adds a rotation offset on top of the animated spine, head and arms: the windup pose
        /// while activating, then a faint breathing lean on the ground. It is skipped when hidden,
        /// busy, attacking, blocking, dodging, holding any hand item, dead, or in the other listed
        /// states.
        /// </summary>
        private void UpdateActivationPose(bool visible)
        {
            RestoreActivationPose();
            if (!visible || _player.GetComponent<Core.VampireController>()?.BloodRage?.Combat.VisualBusy == true
                || _player.InAttack() || _player.IsBlocking()
                || _player.InDodge() || _player.IsStaggering() || _player.InEmote() || _player.IsSwimming()
                || _player.IsAttached() || _player.IsDead() || _player.InMinorAction() || _player.InPlaceMode()
                || _player.IsTeleporting() || RightItem?.GetValue(_player) != null || LeftItem?.GetValue(_player) != null) return;
            bool windup = _activationTime < ActivationDuration;
            // Breath weight is 0.22 standing still, falling to 0.08 at full wing speed, and varies
            // between 90% and 100% at 2.8 rad/s. It is zero off the ground.
            float breath = _player.IsOnGround()
                ? Mathf.Lerp(0.22f, 0.08f, _wingSpeed) * (0.9f + 0.1f * Mathf.Sin(Time.time * 2.8f)) : 0f;
            float weight = windup ? Abilities.BloodRagePresentationRules.ActivationWeight(_activationTime) : breath;
            float release = Abilities.BloodRagePresentationRules.Release(_activationTime);
            // From 0.9 s on, the windup weight is raised toward breath, so the end of the windup
            // hands over without a jump.
            if (windup) weight = Mathf.Max(weight, breath * Mathf.SmoothStep(0f, 1f, (_activationTime - 0.9f) / 0.35f));
            foreach (ActivationPose pose in _activationPoses)
            {
                if (pose.Bone == null) continue;
                // Original is this frame's animated rotation, read after the restore above.
                pose.Original = pose.Bone.localRotation;
                Vector3 angles = pose.Angles;
                // The spine lerps from 30° to -24° by release, then eases to its resting 12°
                // between 0.7 s and 1.1 s. After the windup it stays at 12°; standing still on the
                // ground, a weight near 0.2 tilts it about 2.4°.
                if (pose == _activationPoses[0])
                    angles.x = windup ? Mathf.Lerp(Mathf.Lerp(30f, -24f, release), 12f, Mathf.SmoothStep(0f, 1f, (_activationTime - 0.7f) / 0.4f)) : 12f;
                else if (windup && pose.Bone.name == "Head")
                    angles.x = Mathf.Lerp(10f, -26f, release);
                else if (windup && (pose.Bone.name == "LeftArm" || pose.Bone.name == "RightArm"))
                {
                    float side = pose.Bone.name == "LeftArm" ? -1f : 1f;
                    // The arms move by release to the windup angles, then ease back to their
                    // configured angles over the same 0.7–1.1 s window.
                    angles = new Vector3(Mathf.Lerp(24f, -24f, release), side * 12f, side * Mathf.Lerp(12f, 46f, release));
                    angles = Vector3.Lerp(angles, pose.Angles, Mathf.SmoothStep(0f, 1f, (_activationTime - 0.7f) / 0.4f));
                }
                Quaternion local = Quaternion.Slerp(Quaternion.identity, Quaternion.Euler(angles), weight);
                Quaternion model = _player.transform.rotation;
                // Conjugating by the player rotation applies the Euler offset about the player's
                // axes rather than the bone's, on top of the bone's world rotation.
                pose.Bone.rotation = model * local * Quaternion.Inverse(model) * pose.Bone.rotation;
                pose.Applied = pose.Bone.localRotation;
                pose.HasApplied = true;
            }
        }

        /// <summary>
        /// Walks from the distal bone up to the hand and adds one curl target per bone not already
        /// posed. Each bone curls about the axis perpendicular to its segment direction and to the
        /// palm normal, starting from its bind-pose local rotation. The segment direction points to
        /// its child, or to the tip for the distal bone.
        /// </summary>
        private void AddFingerPose(Transform distal, Vector3 tip, Transform hand, Vector3 palm,
            Dictionary<Transform, Matrix4x4> rest)
        {
            int finger = TrailFingerPriority(distal.name);
            Transform child = null;
            for (Transform bone = distal; bone != hand && bone != null; child = bone, bone = bone.parent)
            {
                if (_fingerPoses.Exists(pose => pose.Bone == bone) || bone.parent == null
                    || !rest.TryGetValue(bone, out Matrix4x4 current) || !rest.TryGetValue(bone.parent, out Matrix4x4 parent))
                    continue;
                Matrix4x4 currentInverse = current.inverse;
                Vector3 direction = tip;
                if (child != null)
                {
                    if (!rest.TryGetValue(child, out Matrix4x4 childRest)) continue;
                    direction = currentInverse.MultiplyPoint3x4(childRest.GetColumn(3));
                }
                Vector3 curl = Vector3.Cross(direction.normalized, currentInverse.MultiplyVector(palm).normalized);
                if (curl.sqrMagnitude < 0.001f) continue;
                // Base angles are 8° for the distal bone, 10° for the bone directly under the
                // hand, and 16° between. The thumb gets 60%, and other fingers add 1.5° per
                // priority step; a ring finger's middle segment curls 19°.
                float angle = child == null ? 8f : bone.parent == hand ? 10f : 16f;
                angle = finger == 4 ? angle * 0.6f : angle + finger * 1.5f;
                _fingerPoses.Add(new FingerPose { Bone = bone, Curled = (parent.inverse * current).rotation * Quaternion.AngleAxis(angle, curl.normalized) });
            }
        }

        /// <summary>
        /// Follows the same rule as RestoreActivationPose: only rotations still equal to the
        /// applied curl are put back.
        /// </summary>
        internal void RestoreFingerPose()
        {
            foreach (FingerPose pose in _fingerPoses)
            {
                if (pose.HasApplied && pose.Bone != null && Quaternion.Angle(pose.Bone.localRotation, pose.Applied) < 0.01f)
                    pose.Bone.localRotation = pose.Original;
                pose.HasApplied = false;
            }
        }

        /// <summary>
        /// Curls fingers 80% toward their targets, or fully while combat reports busy; a busy state
        /// also allows curling during attacks. Because the target is fixed, applying it again each
        /// frame converges rather than stacking.
        /// </summary>
        private void UpdateFingerPose(bool visible)
        {
            bool defensive = _player.GetComponent<Core.VampireController>()?.BloodRage?.Combat.VisualBusy == true;
            if (!visible || ((_player.InAttack() && !defensive) || _player.IsBlocking()
                || _player.InEmote() || _player.IsSwimming() || _player.IsAttached()
                || _player.InDodge() || _player.IsStaggering() || RightItem?.GetValue(_player) != null
                || LeftItem?.GetValue(_player) != null)) return;
            foreach (FingerPose pose in _fingerPoses)
            {
                if (pose.Bone == null) continue;
                pose.Original = pose.Bone.localRotation;
                pose.Applied = Quaternion.Slerp(pose.Original, pose.Curled, defensive ? 1f : 0.8f);
                pose.Bone.localRotation = pose.Applied;
                pose.HasApplied = true;
            }
        }

        /// <summary>
        /// Bakes the Bat prefab's skinned mesh into a static mesh and keeps only the wing
        /// triangles, each duplicated with reversed winding so both faces render. It then flips the
        /// mesh upside down and scales it to 2 units wide at WingRoot. Returns false when no
        /// matching renderer yields any triangles.
        /// </summary>
        private bool AttachBatWings(Transform spine)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Bat") : null;
            if (prefab == null) return false;
            foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || renderer.sharedMesh.name != "Bat"
                    || renderer.sharedMesh.subMeshCount != 1 || renderer.sharedMaterials.Length == 0) continue;
                Mesh baked = new() { name = "BloodRageBakedBat" };
                // Registered before any check, so Clear destroys it even if this renderer is
                // skipped.
                _meshes.Add(baked);
                renderer.BakeMesh(baked);
                Vector3[] vertices = baked.vertices;
                if (vertices.Length == 0) continue;
                bool[] outside = new bool[vertices.Length];
                // Vertices within 10% of the half-width from the centre count as body, e.g. 5 cm
                // each side for a 1 m wide bake. A triangle is kept only when all three corners
                // are outside that band.
                float innerSide = baked.bounds.extents.x * 0.1f;
                for (int index = 0; index < vertices.Length; index++)
                    outside[index] = Mathf.Abs(vertices[index].x - baked.bounds.center.x) > innerSide;
                List<int> triangles = new();
                int[] source = baked.triangles;
                for (int index = 0; index < source.Length; index += 3)
                    if (outside[source[index]] && outside[source[index + 1]] && outside[source[index + 2]])
                    {
                        triangles.Add(source[index]);
                        triangles.Add(source[index + 1]);
                        triangles.Add(source[index + 2]);
                        triangles.Add(source[index + 2]);
                        triangles.Add(source[index + 1]);
                        triangles.Add(source[index]);
                    }
                if (triangles.Count == 0) continue;
                // Scaled so the whole bat spans 2 units: a 1 m bake gets scale 2. y is negated and
                // the centre is moved to WingRoot.
                float scale = 2f / Mathf.Max(baked.bounds.size.x, 0.0001f);
                for (int index = 0; index < vertices.Length; index++)
                {
                    Vector3 local = vertices[index] - baked.bounds.center;
                    vertices[index] = new Vector3(local.x * scale, -local.y * scale + WingRoot.y,
                        local.z * scale + WingRoot.z);
                }
                Vector3[] normals = baked.normals;
                baked.name = "BloodRageBatWings";
                baked.vertices = vertices;
                baked.triangles = triangles.ToArray();
                baked.RecalculateBounds();
                if (normals.Length == vertices.Length)
                {
                    for (int index = 0; index < normals.Length; index++)
                        normals[index] = new Vector3(normals[index].x, -normals[index].y, normals[index].z);
                    baked.normals = normals;
                }
                // Replaces the flat procedural wing material with a copy of the bat's own
                // material.
                UnityEngine.Object.Destroy(_wing);
                _wing = new Material(renderer.sharedMaterials[0]) { name = "BloodRageBatWings" };
                AttachWings(spine, baked);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gathers the body plus the armour skinned renderers. Overlays are dropped when their
        /// source vanished, left the set or changed mesh. Each new overlay shares its source's mesh
        /// and bones, uses the glint on every submesh, and sits under the source.
        /// </summary>
        private void RefreshGlints(VisEquipment equipment)
        {
            if (_glint == null) return;
            HashSet<SkinnedMeshRenderer> targets = new() { _body };
            foreach (FieldInfo field in ArmorFields)
            {
                object value = field?.GetValue(equipment);
                if (value is GameObject gameObject) Collect(gameObject, targets);
                if (value is List<GameObject> gameObjects)
                    foreach (GameObject item in gameObjects) Collect(item, targets);
            }
            List<SkinnedMeshRenderer> stale = new();
            foreach (KeyValuePair<SkinnedMeshRenderer, SkinnedMeshRenderer> pair in _glints)
                if (pair.Key == null || !targets.Contains(pair.Key) || pair.Value == null
                    || pair.Key.sharedMesh != pair.Value.sharedMesh)
                {
                    if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
                    stale.Add(pair.Key);
                }
            foreach (SkinnedMeshRenderer key in stale) _glints.Remove(key);
            foreach (SkinnedMeshRenderer target in targets)
            {
                if (target == null || target.sharedMesh == null || _glints.ContainsKey(target)) continue;
                GameObject overlay = new("BloodRageGlint") { layer = target.gameObject.layer };
                overlay.transform.SetParent(target.transform, false);
                SkinnedMeshRenderer renderer = overlay.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = target.sharedMesh;
                renderer.bones = target.bones;
                renderer.rootBone = target.rootBone;
                renderer.quality = target.quality;
                renderer.updateWhenOffscreen = target.updateWhenOffscreen;
                renderer.localBounds = target.localBounds;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                Material[] materials = new Material[target.sharedMesh.subMeshCount];
                for (int index = 0; index < materials.Length; index++) materials[index] = _glint;
                renderer.sharedMaterials = materials;
                _glints.Add(target, renderer);
            }
        }

        /// <summary>
        /// Skips overlays by name so an overlay under armour is not given one of its own.
        /// </summary>
        private static void Collect(GameObject instance, HashSet<SkinnedMeshRenderer> result)
        {
            if (instance == null) return;
            foreach (SkinnedMeshRenderer renderer in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.name != "BloodRageGlint") result.Add(renderer);
        }

        /// <summary>
        /// Builds an open tapered tube of 6 rings by 6 sides. The radius shrinks from about 8.2 mm
        /// to 0.15 mm, while the centreline runs 0.15 forward and curves down to ClawTip.y by t².
        /// There are no end caps.
        /// </summary>
        private Mesh ClawMesh()
        {
            List<Vector3> vertices = new();
            List<int> triangles = new();
            const int rings = 6, sides = 6;
            for (int ring = 0; ring < rings; ring++)
                for (int side = 0; side < sides; side++)
                {
                    float t = ring / (rings - 1f), angle = side * Mathf.PI * 2f / sides;
                    float radius = 0.008f * Mathf.Pow(1f - t, 1.25f) + 0.00015f;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius,
                        Mathf.Sin(angle) * radius + t * t * ClawTip.y, t * ClawTip.z));
                }
            for (int ring = 0; ring < rings - 1; ring++)
                for (int side = 0; side < sides; side++)
                {
                    int current = ring * sides + side, next = ring * sides + (side + 1) % sides;
                    triangles.AddRange(new[] { current, next, current + sides, next, next + sides, current + sides });
                }
            return Mesh("BloodRageClaw", vertices, triangles);
        }

        /// <summary>
        /// Procedural fallback: for each side, a fan from one root vertex to ten outline points,
        /// scaled by 0.7, mirrored in x and offset by WingRoot. Each fan triangle is emitted in
        /// both windings.
        /// </summary>
        private Mesh WingsMesh()
        {
            List<Vector3> vertices = new();
            List<int> triangles = new();
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3[] outline =
                {
                    new(0.08f, 0.1f, -0.15f), new(0.35f, 0.52f, -0.24f), new(0.9f, 0.75f, -0.3f),
                    new(1.4f, 0.45f, -0.35f), new(1.02f, 0.32f, -0.28f), new(0.9f, -0.14f, -0.25f),
                    new(0.62f, 0.03f, -0.22f), new(0.48f, -0.47f, -0.2f), new(0.26f, -0.22f, -0.17f),
                    new(0.08f, -0.55f, -0.15f)
                };
                int first = vertices.Count;
                vertices.Add(new Vector3(side * 0.245f, 0.055f + WingRoot.y, -0.007f + WingRoot.z));
                foreach (Vector3 point in outline)
                    vertices.Add(new Vector3(side * point.x * 0.7f, point.y * 0.7f - 0.05f + WingRoot.y,
                        (point.z + 0.22f) * 0.7f + WingRoot.z));
                for (int index = 0; index < outline.Length; index++)
                    triangles.AddRange(new[] { first, first + 1 + index, first + 1 + (index + 1) % outline.Length, first, first + 1 + (index + 1) % outline.Length, first + 1 + index });
            }
            return Mesh("BloodRageWings", vertices, triangles);
        }

        /// <summary>
        /// All UVs are zero, so these meshes sample a single texel. Every mesh built here is
        /// recorded for destruction in Clear.
        /// </summary>
        private Mesh Mesh(string name, List<Vector3> vertices, List<int> triangles)
        {
            Mesh mesh = new() { name = name, vertices = vertices.ToArray(), triangles = triangles.ToArray(),
                uv = new Vector2[vertices.Count] };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            return mesh;
        }

        internal void Clear() => Clear(true);

        /// <summary>
        /// resetActivation false is the rebuild path, which keeps the activation state. Poses are
        /// restored before their lists are cleared. Objects are deactivated before Destroy so they
        /// vanish this frame. The template is released only if one was taken.
        /// </summary>
        private void Clear(bool resetActivation)
        {
            _proportions.Clear();
            _rightTrailClaws = _leftTrailClaws = null;
            _aura = null;
            _rageLight = null;
            RestoreActivationPose();
            _activationPoses.Clear();
            if (resetActivation) { _wasActive = false; _activationTime = ActivationDuration; }
            RestoreFingerPose();
            _fingerPoses.Clear();
            foreach (GameObject obj in _objects) if (obj != null) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
            foreach (KeyValuePair<SkinnedMeshRenderer, SkinnedMeshRenderer> glint in _glints)
                if (glint.Value != null) { glint.Value.gameObject.SetActive(false); UnityEngine.Object.Destroy(glint.Value.gameObject); }
            foreach (Mesh mesh in _meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (_ivory != null) UnityEngine.Object.Destroy(_ivory);
            if (_wing != null) UnityEngine.Object.Destroy(_wing);
            if (_glint != null) UnityEngine.Object.Destroy(_glint);
            if (_glintTexture != null) UnityEngine.Object.Destroy(_glintTexture);
            _glintTexture = null;
            if (_holdsTemplate) _glintTemplate.Release();
            _holdsTemplate = false;
            _objects.Clear();
            _meshes.Clear();
            _attachments.Clear();
            _glints.Clear();
            _body = null;
            _bodyMesh = null;
            _ivory = _wing = _glint = null;
            _refreshAt = 0f;
            _wingMesh = null;
            _wingRest = _wingVertices = _wingRestNormals = _wingNormals = null;
            _hasWingMotion = false;
            _wingJumpPending = false;
            _wingJumpTime = 1f;
            _wingPhase = _wingSpeed = _wingTurn = _wingLift = 0f;
        }

        /// <summary>
        /// Placement record for a claw or wing. Tip and Up (bone space) and HandUp (hand space)
        /// serve claws, and BoneRotation serves wings.
        /// </summary>
        private sealed class Attachment
        {
            internal Transform Root;
            internal Transform Bone;
            internal Transform Hand;
            internal bool Finger;
            internal Vector3 Tip;
            internal Vector3 Up;
            internal Vector3 HandUp;
            internal Quaternion BoneRotation;
        }

        /// <summary>
        /// Curled is the local target rotation. Original and Applied let the restore revert only
        /// the value that was set.
        /// </summary>
        private sealed class FingerPose
        {
            internal Transform Bone;
            internal Quaternion Curled, Original, Applied;
            internal bool HasApplied;
        }

        /// <summary>
        /// Angles is the base Euler offset in player axes. Original and Applied serve the
        /// conditional restore.
        /// </summary>
        private sealed class ActivationPose
        {
            internal Transform Bone;
            internal Vector3 Angles;
            internal Quaternion Original, Applied;
            internal bool HasApplied;
        }
    }
}
