/*
 * Turns an alerted serpent into a boss that grows over time and sprouts two extra swaying
 * neck-and-head copies. SerpentHydra keeps its shared state in ZDO keys (the transformed flag, the
 * growth start time, the intro end time and breath cooldowns) so every client sees the same
 * values. The owner requests the change when alerted, Transform sets the flag and scales health,
 * and UpdateIntro plays a taunt before any cooldown-keyed breath is allowed. LateUpdate on every
 * client then eases the scale from the growth timestamp. SerpentHeads builds the extra necks from
 * a neck-only mesh and, on each late update, poses copied bones from the live skeleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Networking;

namespace Vampirizm.Creatures
{
    /// <summary>
    /// The high execution order runs this component's updates after default-order scripts, so
    /// LateUpdate reads bones already posed that frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class SerpentHydra : MonoBehaviour
    {
        private Humanoid _character;
        private MonsterAI _ai;
        private ZNetView _view;
        /// <summary>
        /// Scale captured at first Initialize; growth always multiplies this value, so scaling
        /// never compounds across frames.
        /// </summary>
        private Vector3 _normalScale;
        private SerpentHeads _heads;
        /// <summary>
        /// Time.time before which Alerted sends no further transform request.
        /// </summary>
        private float _nextTransformRequest;
        /// <summary>
        /// Keeps boss sounds from being applied more than once per component.
        /// </summary>
        private bool _soundsApplied;

        private void Start()
        {
            Initialize();
            // Restores boss sounds on clients that load an already transformed serpent; the other
            // boss settings follow from LateUpdate.
            if (_view.GetZDO()?.GetBool("VampirizmSerpentTransformed") == true)
                ApplyBossSounds();
        }

        private void Initialize()
        {
            // Every entry point calls this first because any of them may run before Start; a
            // non-null _character marks setup as done.
            if (_character != null) return;
            _character = GetComponent<Humanoid>();
            _ai = GetComponent<MonsterAI>();
            _view = GetComponent<ZNetView>();
            _normalScale = transform.localScale;
            _heads = new SerpentHeads(_character, SerpentHalloween.NeckMesh);
        }

        /// <summary>
        /// Owner-only: asks for the transformation when the serpent is alive, is not a blood hunt
        /// target and is not yet transformed.
        /// </summary>
        internal void Alerted()
        {
            Initialize();
            if (!_view.IsValid() || !_view.IsOwner() || _character.IsDead() || _character.GetHealth() <= 0f)
                return;
            ZDO zdo = _view.GetZDO();
            if (Hunts.BloodHuntServer.IsTarget(zdo) || zdo.GetBool("VampirizmSerpentTransformed"))
                return;
            if (ZoneSystem.instance == null || ZRoutedRpc.instance == null)
                return;
            string owner;
            // If the global key carries an owner value different from this serpent's ZDO id,
            // another serpent holds the title and no request is made.
            if (ZoneSystem.instance.GetGlobalKey("spawned_serpent_king", out owner)
                && owner != zdo.m_uid.ToString())
                return;
            // Throttles requests to at most one every two seconds.
            if (Time.time < _nextTransformRequest) return;
            _nextTransformRequest = Time.time + 2f;
            SerpentKingNetwork.Request(zdo.m_uid);
        }

        /// <summary>
        /// Repeats the liveness and flag checks from Alerted, so a late or duplicate call cannot
        /// transform the serpent twice.
        /// </summary>
        internal void Transform()
        {
            Initialize();
            if (!_view.IsValid() || !_view.IsOwner() || _character.IsDead() || _character.GetHealth() <= 0f)
                return;
            ZDO zdo = _view.GetZDO();
            if (Hunts.BloodHuntServer.IsTarget(zdo) || zdo.GetBool("VampirizmSerpentTransformed"))
                return;
            // Health is read before the maximum is raised so both scale by the same factor: 400 of
            // 800 stays at half after scaling.
            float maxHealth = _character.GetMaxHealth();
            float health = _character.GetHealth();
            // The flag and growth start time go into the ZDO so every client's LateUpdate follows
            // the same growth curve.
            zdo.Set("VampirizmSerpentTransformed", true);
            SerpentHalloween.SetTime(zdo, "VampirizmSerpentGrowth", ZNet.instance.GetTimeSeconds());
            _character.SetMaxHealth(maxHealth * SerpentHalloween.Health);
            _character.SetHealth(health * SerpentHalloween.Health);
            ApplyBossSettings();
        }

        /// <summary>
        /// Visual boss changes run once on every client; AI and persistence changes run only on the
        /// owner.
        /// </summary>
        private void ApplyBossSettings()
        {
            ApplyBossSounds();
            if (!_character.m_boss) {
                // The existing normal enemy HUD entry is removed before the boss flag is set.
                EnemyHud.instance?.RemoveCharacterHud(_character);
                _character.m_boss = true;
                _character.m_name = "$enemy_vampirizm_serpent_king";
                _character.m_dontHideBossHud = true;
            }
            if (!_view.IsOwner()) return;
            // Clears day despawn and event-creature status and marks the ZDO persistent, so the
            // boss is kept in the world.
            if (_ai.DespawnInDay()) _ai.SetDespawnInDay(false);
            if (_ai.IsEventCreature()) _ai.SetEventCreature(false);
            _view.GetZDO().Persistent = true;
            // Only the server sets the global key, and only when it is not already present.
            if (ZNet.instance.IsServer() && ZoneSystem.instance != null
                && !ZoneSystem.instance.GetGlobalKey("spawned_serpent_king"))
                ZoneSystem.instance.SetGlobalKey("spawned_serpent_king");
        }

        private void ApplyBossSounds()
        {
            if (_soundsApplied) return;
            Audio.SerpentSounds.Apply(_character, _ai);
            _soundsApplied = true;
        }

        private void FixedUpdate() => Regenerate(Time.fixedDeltaTime);

        /// <summary>
        /// Heals a transformed serpent on its owner by Regeneration per second; non-owners and
        /// untransformed serpents are skipped.
        /// </summary>
        internal void Regenerate(float dt)
        {
            Initialize();
            if (!_view.IsValid() || !_view.IsOwner() || _character.IsDead()
                || _character.GetHealth() <= 0f || !_view.GetZDO().GetBool("VampirizmSerpentTransformed"))
                return;
            // Scaling by dt keeps the heal rate independent of the fixed step length.
            _character.Heal(SerpentHalloween.Regeneration * dt, false);
        }

        // True while the one-shot, timed vanilla Serpent_taunt owns animation and attack state.
        internal bool UpdateIntro()
        {
            Initialize();
            if (!_view.IsValid() || !_view.IsOwner() || _character.IsDead()) return false;
            ZDO zdo = _view.GetZDO();
            // An untransformed serpent tries to transform only once alerted; if the flag is still
            // unset afterwards, the result is false.
            if (!zdo.GetBool("VampirizmSerpentTransformed")) {
                if (!_ai.IsAlerted()) return false;
                Alerted();
                if (!zdo.GetBool("VampirizmSerpentTransformed")) return false;
            }

            ApplyBossSettings();
            // A positive stored end time means the taunt has started, and from then on the result
            // depends only on whether that time has passed.
            double introEnds = SerpentHalloween.GetTime(zdo, "VampirizmSerpentIntro");
            if (introEnds > 0.0)
                return ZNet.instance.GetTimeSeconds() < introEnds;
            // Waits for any current attack to end so the taunt does not start over it.
            if (_character.InAttack()) return false;
            // The taunt is found by its drop prefab name; without it there is no intro, and
            // CanBreathe keeps keyed breaths blocked.
            ItemDrop.ItemData taunt = _character.GetInventory().GetAllItems()
                .FirstOrDefault(item => item.m_dropPrefab != null
                    && item.m_dropPrefab.name == "Serpent_taunt");
            if (taunt == null) return false;
            _character.EquipItem(taunt, true);
            // The end time is stored only if the attack really started, so a failed start is
            // retried on a later call.
            if (!_character.StartAttack(_ai.GetTargetCreature(), false)) return false;
            // The end time is written in network time, so every client sees the intro end at the
            // same moment.
            SerpentHalloween.SetTime(zdo, "VampirizmSerpentIntro",
                ZNet.instance.GetTimeSeconds() + 6.3);
            _ai.StopMoving();
            return true;
        }

        /// <summary>
        /// Items without a cooldown key are always allowed. Keyed items need ownership, the
        /// transformation, a started and finished intro, and an expired cooldown: with the intro
        /// ended at 100, a cooldown ending at 130 and now at 120, the result is false.
        /// </summary>
        internal bool CanBreathe(ItemDrop.ItemData item)
        {
            Initialize();
            string key = SerpentHalloween.CooldownKey(item);
            if (key == null) return true;
            if (!_view.IsValid() || !_view.IsOwner()) return false;
            ZDO zdo = _view.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            return zdo.GetBool("VampirizmSerpentTransformed")
                && SerpentHalloween.GetTime(zdo, "VampirizmSerpentIntro") > 0.0
                && now >= SerpentHalloween.GetTime(zdo, "VampirizmSerpentIntro")
                && now >= SerpentHalloween.GetTime(zdo, key);
        }

        /// <summary>
        /// Stores the cooldown end in network time on the ZDO, so any later owner reads the same
        /// end time.
        /// </summary>
        internal void AttackStarted(ItemDrop.ItemData item)
        {
            string key = SerpentHalloween.CooldownKey(item);
            if (key != null && _view.IsValid() && _view.IsOwner())
                SerpentHalloween.SetTime(_view.GetZDO(), key,
                    ZNet.instance.GetTimeSeconds() + SerpentHalloween.Cooldown);
        }

        /// <summary>
        /// Maps each keyed item's ZDO cooldown onto its local m_lastAttackTime: with Cooldown 10
        /// and 4 seconds left, the item reads as attacked 6 seconds ago.
        /// </summary>
        internal void SyncCooldowns()
        {
            Initialize();
            if (!_view.IsValid() || !_view.IsOwner()) return;
            double now = ZNet.instance.GetTimeSeconds();
            foreach (ItemDrop.ItemData item in _character.GetInventory().GetAllItems()) {
                string key = SerpentHalloween.CooldownKey(item);
                if (key == null) continue;
                float remaining = (float)Math.Max(0.0, SerpentHalloween.GetTime(_view.GetZDO(), key) - now);
                item.m_lastAttackTime = Time.time - SerpentHalloween.Cooldown + remaining;
            }
        }

        private void LateUpdate()
        {
            Initialize();
            if (!_view.IsValid() || ZNet.instance == null) return;
            ZDO zdo = _view.GetZDO();
            if (!zdo.GetBool("VampirizmSerpentTransformed")) return;
            ApplyBossSettings();
            // Progress runs from 0 to 1 over GrowthSeconds after the stored start; halfway gives
            // 0.5, which SmoothStep keeps at 0.5 while easing both ends.
            float time = Mathf.Clamp01((float)(ZNet.instance.GetTimeSeconds()
                - SerpentHalloween.GetTime(zdo, "VampirizmSerpentGrowth"))
                / SerpentHalloween.GrowthSeconds);
            float eased = Mathf.SmoothStep(0f, 1f, time);
            transform.localScale = _normalScale * Mathf.Lerp(1f, SerpentHalloween.Size, eased);
            // The same eased value spreads the extra necks, so they emerge together with the
            // body's growth.
            _heads.Update(eased);
        }

        /// <summary>
        /// The extra necks and mouths are separate objects and are destroyed explicitly.
        /// </summary>
        private void OnDestroy() => _heads?.Destroy();
    }

    /// <summary>
    /// Two extra skinned necks that copy the live skeleton's pose each frame, shifted sideways and
    /// swaying.
    /// </summary>
    internal sealed class SerpentHeads
    {
        private readonly Transform _root;
        private readonly SkinnedMeshRenderer _source;
        /// <summary>
        /// Source skeleton, read in every Update as the pose to copy.
        /// </summary>
        private readonly Transform[] _bones;
        /// <summary>
        /// Per-bone share of offset and sway: 1 for Head and its children, 0.65 for Tail1, 0.2 for
        /// Tail2, 0 otherwise.
        /// </summary>
        private readonly float[] _spread;
        private readonly Transform _neck;
        /// <summary>
        /// Index of the bone whose copy positions the mouth collider.
        /// </summary>
        private readonly int _jaw;
        private readonly Transform[][] _copies = new Transform[2][];
        private readonly GameObject[] _branches = new GameObject[2];
        private readonly Transform[] _mouths = new Transform[2];
        /// <summary>
        /// Per neck: x is the phase, y the speed multiplier and z the sway strength.
        /// </summary>
        private readonly Vector3[] _motion;

        /// <summary>
        /// Builds a copy of the serpent mesh that keeps only triangles skinned to Tail2 and its
        /// descendants; it throws if the mesh is unreadable, the bones are missing or no triangle
        /// qualifies.
        /// </summary>
        internal static Mesh CreateNeckMesh(SkinnedMeshRenderer source)
        {
            if (source == null || source.sharedMesh == null || !source.sharedMesh.isReadable)
                throw new InvalidOperationException("The serpent's skinned mesh is not readable.");
            Transform neck = Array.Find(source.bones,
                bone => bone != null && bone.name == "Tail2");
            if (neck == null || Array.Find(source.bones,
                bone => bone != null && bone.name == "Head") == null)
                throw new InvalidOperationException("The serpent's neck/head skeleton has changed.");
            // Flags the neck-region bones in the same order as the mesh's bone indices.
            bool[] regionalBones = Array.ConvertAll(source.bones,
                bone => bone == neck || bone.IsChildOf(neck));
            BoneWeight[] weights = source.sharedMesh.boneWeights;
            bool[] neckVertices = new bool[weights.Length];
            for (int vertex = 0; vertex < weights.Length; vertex++) {
                BoneWeight weight = weights[vertex];
                // A vertex counts when its neck-region weights sum above 0.01, so a vertex
                // weighted 0.6 to Tail2 and 0.4 to a body bone qualifies.
                float regionalWeight = (regionalBones[weight.boneIndex0] ? weight.weight0 : 0f)
                    + (regionalBones[weight.boneIndex1] ? weight.weight1 : 0f)
                    + (regionalBones[weight.boneIndex2] ? weight.weight2 : 0f)
                    + (regionalBones[weight.boneIndex3] ? weight.weight3 : 0f);
                neckVertices[vertex] = regionalWeight > 0.01f;
            }
            // The instantiated copy keeps the full vertex and bone data; only the triangle lists
            // are replaced below.
            Mesh mesh = UnityEngine.Object.Instantiate(source.sharedMesh);
            mesh.name = "Vampirizm serpent neck and head";
            // Keeps the mesh from being freed by an unused-asset unload while renderers still use
            // it.
            mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            for (int subMesh = 0; subMesh < mesh.subMeshCount; subMesh++) {
                int[] triangles = source.sharedMesh.GetTriangles(subMesh);
                var retained = new List<int>(triangles.Length);
                // A triangle is kept only if all three of its vertices are in the region, so the
                // cut follows whole triangles.
                for (int triangle = 0; triangle < triangles.Length; triangle += 3)
                    if (neckVertices[triangles[triangle]]
                        && neckVertices[triangles[triangle + 1]]
                        && neckVertices[triangles[triangle + 2]]) {
                        retained.Add(triangles[triangle]);
                        retained.Add(triangles[triangle + 1]);
                        retained.Add(triangles[triangle + 2]);
                    }
                mesh.SetTriangles(retained.ToArray(), subMesh);
            }
            // The copy is destroyed before throwing, so a failed build leaves no stray mesh.
            if (mesh.triangles.Length == 0) {
                UnityEngine.Object.Destroy(mesh);
                throw new InvalidOperationException("No serpent neck triangles found.");
            }
            return mesh;
        }

        /// <summary>
        /// Relies on the bone names that CreateNeckMesh checks; both branches share the one neck
        /// mesh.
        /// </summary>
        internal SerpentHeads(Character character, Mesh mesh)
        {
            _root = character.transform;
            _source = character.GetComponentInChildren<SkinnedMeshRenderer>(true);
            _bones = _source.bones;
            _neck = Array.Find(_bones, bone => bone.name == "Tail2");
            _jaw = Array.FindIndex(_bones, bone => bone.name == "Bone.004");
            // Falls back to Head when the jaw bone is absent.
            if (_jaw < 0)
                _jaw = Array.FindIndex(_bones, bone => bone.name == "Head");
            _spread = new float[_bones.Length];
            Transform head = Array.Find(_bones, bone => bone.name == "Head");
            for (int i = 0; i < _bones.Length; i++)
                _spread[i] = _bones[i] == head || _bones[i].IsChildOf(head) ? 1f
                    : _bones[i].name == "Tail1" ? 0.65f
                    : _bones[i].name == "Tail2"
                        ? 0.2f
                        : 0f;

            // Fixed, instance-local phases, so the two necks do not move as mirrored copies.
            var random = new System.Random(_root.GetInstanceID());
            // Phases are random, and the second is offset by pi; speed falls in 0.65..1.15 and
            // strength in 0.8..1.2.
            _motion = new[] {
                new Vector3((float)random.NextDouble() * Mathf.PI * 2f, 0.65f
                    + (float)random.NextDouble() * 0.5f, 0.8f + (float)random.NextDouble() * 0.4f),
                new Vector3((float)random.NextDouble() * Mathf.PI * 2f + Mathf.PI, 0.65f
                    + (float)random.NextDouble() * 0.5f, 0.8f + (float)random.NextDouble() * 0.4f)
            };
            for (int neckIndex = 0; neckIndex < 2; neckIndex++) {
                var o = new GameObject(neckIndex == 0 ? "Serpent poison neck" : "Serpent frost neck");
                _branches[neckIndex] = o;
                // Each branch copies the source renderer's parent and local transform, so its
                // bones are posed in the same space as the body.
                o.transform.SetParent(_source.transform.parent, false);
                o.transform.localPosition = _source.transform.localPosition;
                o.transform.localRotation = _source.transform.localRotation;
                o.transform.localScale = _source.transform.localScale;
                var r = o.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                r.sharedMaterials = _source.sharedMaterials;
                r.shadowCastingMode = _source.shadowCastingMode;
                r.receiveShadows = _source.receiveShadows;
                // Bounds are recomputed every frame, which keeps culling correct when the copied
                // bones move away from the source.
                r.updateWhenOffscreen = true;
                _copies[neckIndex] = new Transform[_bones.Length];
                // Copy bones are flat children of the branch, one per source bone in the same
                // order, so the mesh's bone indices still match.
                for (int j = 0; j < _bones.Length; j++) {
                    var copy = new GameObject(_bones[j].name + " mirror").transform;
                    copy.SetParent(o.transform, false);
                    _copies[neckIndex][j] = copy;
                }
                r.bones = _copies[neckIndex];
                r.rootBone = _copies[neckIndex][0];

                // Jaw lives in the copied neck hierarchy, so each mouth moves independently too.
                var mouth = new GameObject(neckIndex == 0 ? "VampirizmSerpentPoisonMouth"
                    : "VampirizmSerpentFrostMouth");
                mouth.layer = _root.gameObject.layer;
                mouth.transform.SetParent(character.GetVisual().transform, false);
                _mouths[neckIndex] = mouth.transform;
                // A sphere of radius 0.5, offset 0.4 backward, gives each mouth its own collider.
                var collider = mouth.AddComponent<SphereCollider>();
                collider.radius = 0.5f;
                collider.center = Vector3.back * 0.4f;
                // Both start hidden; Update activates them once growth passes 0.01.
                o.SetActive(false);
                mouth.SetActive(false);
            }
        }

        // Updated after all bone animation and update-order dependencies have settled.
        internal void Update(float growth)
        {
            for (int head = 0; head < 2; head++) {
                bool active = growth > 0.01f;
                _branches[head].SetActive(active);
                _mouths[head].gameObject.SetActive(active);
                // Head 0 goes left and head 1 right, by 2.25 units times the root's x scale and
                // growth; at growth 0.5 and unit scale that is 1.125.
                float side = (head == 0 ? -1f : 1f) * 2.25f * _root.lossyScale.x * growth;
                // This value is applied against forward, pushing the heads backward by up to 0.75
                // scaled units at full growth.
                float up = 0.75f * _root.lossyScale.z * growth;
                Vector3 offset = _root.right * side - _root.forward * up;
                Vector3 motion = _motion[head];
                float time = Time.time * motion.y + motion.x;
                float strength = motion.z * growth;
                // Sway angles reach at most 5, 9 and 3 degrees around x, y and z, times a strength
                // that itself scales with growth.
                Quaternion motionRotation = Quaternion.Euler(new Vector3(
                    Mathf.Sin(time * 0.83f + 1.2f) * 5f,
                    Mathf.Sin(time) * 9f,
                    Mathf.Sin(time * 1.27f + 0.6f) * 3f) * strength);
                // Drift is a small positional wobble in the root's local axes, up to 0.16, 0.22
                // and 0.12 before scaling.
                Vector3 drift = _root.TransformVector(new Vector3(
                    Mathf.Sin(time * 0.71f + 0.8f) * 0.16f,
                    Mathf.Sin(time * 1.13f) * 0.22f,
                    Mathf.Sin(time * 0.91f + 2.0f) * 0.12f) * strength);
                Vector3 neckPivot = _neck.position;
                Quaternion orientation = _root.rotation;
                Quaternion inverseOrientation = Quaternion.Inverse(orientation);
                Vector3 branchScale = _branches[head].transform.lossyScale;
                for (int i = 0; i < _bones.Length; i++) {
                    Transform bone = _bones[i];
                    Transform copy = _copies[head][i];
                    float localInfluence = _spread[i];
                    Quaternion localMotion = Quaternion.Slerp(Quaternion.identity, motionRotation,
                        localInfluence);
                    // Conjugating by the root rotation applies the sway in the serpent's own frame
                    // rather than along world axes.
                    Quaternion rotation = orientation * localMotion * inverseOrientation;
                    // Each copy rotates its source bone about the neck pivot and adds the weighted
                    // offset: bones with 0 influence sit exactly on the source, while Tail2 gets
                    // 20% of the offset and sway.
                    copy.SetPositionAndRotation(neckPivot + rotation * (bone.position - neckPivot)
                        + (offset + drift) * localInfluence, rotation * bone.rotation);
                    Vector3 boneScale = bone.lossyScale;
                    // Because the copies are flat under the branch, local scale is the source's
                    // world scale divided by the branch's, which reproduces the source size.
                    copy.localScale = new Vector3(boneScale.x / branchScale.x,
                        boneScale.y / branchScale.y, boneScale.z / branchScale.z);
                }
                Transform mouthBone = _copies[head][_jaw];
                // The mouth follows the copied jaw's position but keeps the body's rotation.
                _mouths[head].SetPositionAndRotation(mouthBone.position, _root.rotation);
            }
        }

        /// <summary>
        /// Destroys the objects the constructor created; the shared neck mesh is left alone.
        /// </summary>
        internal void Destroy()
        {
            foreach (GameObject branch in _branches)
                if (branch != null) UnityEngine.Object.Destroy(branch);
            foreach (Transform mouth in _mouths)
                if (mouth != null) UnityEngine.Object.Destroy(mouth.gameObject);
        }
    }
}
