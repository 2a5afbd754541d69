/*
 * Runs the local player's unarmed Blood Rage combo. Input starts timed swings, and Update advances
 * each swing through its hit window, sweeping hand positions for colliders. Character hits are
 * sent over the network as requests, while other destructibles are damaged directly. Begin must
 * run before any swing: it creates the session id, swaps the equipped items for a cloned unarmed
 * blocking profile and caches the primary clip durations; End cancels and re-equips. Every
 * published attack and hit request carries the session and an increasing sequence number, and
 * Confirm matches incoming confirmations against them through BloodRageRewards to grant blood,
 * experience, hit-stop and effects within per-swing limits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;
namespace Vampirizm.Abilities
{
    internal sealed class BloodRageCombat
    {
        /// <summary>
        /// Sweep mask for the claw capsules: characters and hitboxes plus world geometry and build
        /// pieces, so destructible objects can be struck as well as creatures.
        /// </summary>
        private static readonly int HitMask = LayerMask.GetMask("character", "character_net", "character_noenv", "character_ghost", "hitbox", "Default", "Default_small", "static_solid", "piece", "piece_nonsolid", "vehicle");
        /// <summary>
        /// Narrower mask used only for the body-contact capsule in Hit, which looks for characters
        /// alone.
        /// </summary>
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net", "character_noenv", "character_ghost", "hitbox");
        /// <summary>
        /// Layers that Obstructed treats as line-of-sight blockers; it includes terrain and
        /// blocker, which the sweep masks do not.
        /// </summary>
        internal static readonly int WallMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "terrain", "blocker", "vehicle");
        private readonly Player _player;
        private readonly VampireController _controller;
        private readonly BloodRageAnimation _animation;
        private readonly BloodRageLunge _lunge;
        /// <summary>
        /// Objects already struck in the current swing, cleared at each TryStart, so each target is
        /// hit at most once per swing even when several samples and both hands overlap it.
        /// </summary>
        private readonly HashSet<GameObject> _hit = new HashSet<GameObject>();
        private readonly BloodRageRewards _rewards = new BloodRageRewards();
        private readonly BloodRageHitStop _hitStop = new BloodRageHitStop();
        private ItemDrop.ItemData _right, _left, _profile;
        private int _session, _sequence;
        /// <summary>
        /// _start is pushed forward by hit-stop so that age pauses; _finishedAt feeds the combo
        /// timeout; _secondaryReady is the Time.time at which the secondary becomes available
        /// again.
        /// </summary>
        private float _start, _duration, _previous, _finishedAt, _secondaryReady = 0;
        /// <summary>
        /// -1 means there is no previous swing, so NextPhase starts the combo at phase 0.
        /// </summary>
        private int _phase = -1;
        private readonly float[] _primaryDurations = new float[4];
        private bool _warnedDuration, _attacking, _buffered, _heldPrimary, _heldSecondary, _requestedCharacterHit = false;
        /// <summary>
        /// Reason that ReportMiss logs when a swing ends without a character hit request;
        /// DamageColliders overwrites it with the latest character rejection.
        /// </summary>
        private string _contactRejection;
        private bool _inputAllowed = true;
        private Vector3 _direction;
        private HitData _damage;
        internal BloodRageCombat(Player player, VampireController controller) { _player = player; _controller = controller; _animation = new BloodRageAnimation(player); _lunge = new BloodRageLunge(player); }
        internal bool Busy => _attacking;
        internal bool VisualBusy => _animation.Playing;
        internal bool PrimaryVisualBusy => _animation.PrimaryPlaying;
        internal float VisualWingStroke => _animation.WingStroke;
        internal float VisualAccent => _animation.Accent;
        internal int Session => _session;

        internal void Begin()
        {
            // The session id is a random non-zero value, so zero can serve as the no-session value
            // that End writes back; the sequence restarts with each session.
            _session = Guid.NewGuid().GetHashCode(); if (_session == 0) _session = 1; _sequence = 0; _secondaryReady = 0; _phase = -1; _buffered = _heldPrimary = _heldSecondary = false;
            _rewards.Reset(_session); _right = _player.RightItem; _left = _player.LeftItem;
            _player.UnequipItem(_right, false); _player.UnequipItem(_left, false);
            // Both the unarmed item data and its shared data are cloned, the shared part shallowly
            // via MemberwiseClone, so the block values set below change only this profile and not
            // the player's unarmed weapon definition.
            _profile = _player.m_unarmedWeapon.m_itemData.Clone();
            _profile.m_shared = CloneShared(_profile.m_shared);
            _profile.m_shared.m_blockPower = 15f;
            _profile.m_shared.m_timedBlockBonus = 2f;
            _warnedDuration = false;
            // Durations for phases 0 to 3 are read once here; PrimaryDuration can warn only once
            // per Begin because _warnedDuration was just cleared.
            for (int phase = 0; phase < _primaryDurations.Length; phase++)
                _primaryDurations[phase] = PrimaryDuration(phase);
            ZNetView view = _player.GetComponent<ZNetView>();
            // Only the owner of the network object writes the session id and start time to its
            // ZDO.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set("com.syrizo.vampirizm.ragesession", _session);
                view.GetZDO().Set("com.syrizo.vampirizm.ragestart", ZNet.instance.GetTime().Ticks);
            }
        }

        private static ItemDrop.ItemData.SharedData CloneShared(ItemDrop.ItemData.SharedData shared)
        { return (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(shared, null); }
        internal ItemDrop.ItemData Blocker => _profile;
        internal void SetInputAllowed(bool allowed)
        { _inputAllowed = allowed; if (!allowed) _buffered = _heldPrimary = _heldSecondary = false; }
        internal void Input(bool primary, bool primaryHold, bool secondary, bool secondaryHold)
        {
            if (!_inputAllowed) return;
            _heldPrimary = primaryHold; _heldSecondary = secondaryHold;
            // While a swing runs, a primary press is queued for when it ends, except during the
            // secondary; no swing starts from here.
            if (_attacking) { if (primary && _phase != BloodRageCombatRules.Secondary) _buffered = true; return; }
            // When idle, secondary input wins over primary, and a held button retries TryStart on
            // every call until it succeeds.
            if (secondary || secondaryHold) { TryStart(true); return; }
            if (primary || primaryHold) TryStart(false);
        }
        internal bool TryStart(bool secondary)
        {
            // Any of these states refuses the swing before stamina is spent or the phase changes.
            if (!_inputAllowed || _attacking || !_controller.BloodRage.Active || !_controller.CanChange || _controller.Dash.Active || _player.IsStaggering() || _player.InDodge() || _player.InAttack() ||
                _player.IsBlocking() || _player.IsAttached() || _player.IsSwimming() || _player.IsTeleporting() || _player.InEmote() || _player.InPlaceMode() || _player.InMinorAction() || _player.IsKnockedBack() || _player.InCutscene()) return false;
            if (secondary && Time.time < _secondaryReady) return false;
            ItemDrop.ItemData fist = _player.m_unarmedWeapon?.m_itemData;
            if (fist == null) return false;
            // The secondary costs 3 extra stamina, and the player must hold 0.1 more than the
            // cost; a zero cost skips the check.
            float stamina = Stamina(fist) + (secondary ? BloodRageCombatRules.SecondaryStaminaExtra : 0f);
            if (stamina > 0f && !_player.HaveStamina(stamina + 0.1f)) { Hud.instance?.StaminaBarEmptyFlash(); return false; }
            _player.UseStamina(stamina);
            _controller.Invisibility.End(true);
            // Example: if phase 1 finished 0.3s ago, the next primary is phase 2; after 0.7s, or
            // after phase 3 or a secondary, the combo restarts at 0.
            _phase = secondary ? BloodRageCombatRules.Secondary : BloodRageCombatRules.NextPhase(_phase, Time.time - _finishedAt);
            float attackSpeed = _controller.State.Essences.AttackSpeed(true);
            // The secondary (phase 4) reads index 3, but Duration ignores the source value for it.
            // Example: phase 0 with the 0.40s fallback at attack speed 1 gives 0.40/1.125 ≈
            // 0.356s.
            _duration = BloodRageCombatRules.Duration(_phase, _primaryDurations[Mathf.Min(_phase, _primaryDurations.Length - 1)]) / attackSpeed;
            _hitStop.Clear();
            // Setting _previous to -1 lets the first Update's window test start before the swing;
            // Hit clamps it to the window start.
            _start = Time.time; _previous = -1; _attacking = true; _buffered = false; _hit.Clear();
            _requestedCharacterHit = false; _contactRejection = "no character collider in sweep";
            _sequence++; _rewards.Open(_sequence, Time.time);
            _direction = BloodRageMotion.Forward(_player.GetLookDir(), _player.transform.forward);
            // Only the secondary auto-aims: a target found in the dash cone turns the swing toward
            // its center, with the look direction as the fallback.
            Character target = secondary ? FindTarget() : null;
            if (target != null) _direction = BloodRageMotion.Forward(target.GetCenterPoint() - _player.GetCenterPoint(), _direction);
            _player.transform.rotation = Quaternion.LookRotation(_direction);
            // Damage is captured at swing start, so health or buffs that change mid-swing do not
            // alter this swing's hits.
            _damage = MakeHit(fist, secondary);
            // The cooldown scales with attack speed: at speed 2 the secondary is ready again after
            // 0.5s.
            if (secondary) { _secondaryReady = Time.time + BloodRageCombatRules.SecondaryCooldown / attackSpeed; _lunge.Begin(_direction, target, attackSpeed); }
            else _lunge.BeginStep(_direction, _phase, _duration);
            // The attack is published with the shared world time so that other clients can replay
            // it through Observe.
            double worldStart = BloodRageNetwork.WorldTime;
            BloodRageNetwork.PublishAttack(_player, _session, _sequence, _phase, _duration, worldStart, _direction);
            _animation.Start(_phase, _duration, Time.time, _direction);
            _player.AddNoise(10); return true;
        }

        private float Stamina(ItemDrop.ItemData fist)
        {
            // A non-positive base cost returns zero at once, skipping every modifier.
            float stamina = fist.m_shared.m_attack.m_attackStamina; if (stamina <= 0f) return 0f;
            stamina *= 1f + _player.GetEquipmentAttackStaminaModifier();
            _player.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina, true);
            // A full Unarmed skill factor cuts the cost by a third; each missing hit point then
            // refunds m_staminaReturnPerMissingHP, and the result is floored at zero.
            stamina *= 1f - 0.33f * _player.GetSkillFactor(global::Skills.SkillType.Unarmed);
            stamina -= (_player.GetMaxHealth() - _player.GetHealth()) * fist.m_shared.m_attack.m_staminaReturnPerMissingHP;
            return Mathf.Max(0f, stamina);
        }

        private HitData MakeHit(ItemDrop.ItemData fist, bool secondary)
        {
            var attack = fist.m_shared.m_attack;
            var hit = new HitData { m_damage = fist.GetDamage(), m_blockable = true, m_dodgeable = true, m_skill = global::Skills.SkillType.Unarmed, m_skillRaiseAmount = 0f, m_skillLevel = _player.GetSkillLevel(global::Skills.SkillType.Unarmed), m_backstabBonus = fist.m_shared.m_backstabBonus, m_staggerMultiplier = attack.m_staggerMultiplier, m_hitType = HitData.HitType.PlayerHit, m_toolTier = (short)fist.m_shared.m_toolTier };
            hit.SetAttacker(_player);
            float skill = _player.GetRandomSkillFactor(global::Skills.SkillType.Unarmed);
            // Each player level above 1 adds 50% to the multiplier, and missing health adds both a
            // per-point bonus and a fraction-of-max bonus.
            float modifier = skill * attack.m_damageMultiplier * (1f + (Mathf.Max(0, _player.GetLevel() - 1) * 0.5f));
            modifier *= 1f + ((_player.GetMaxHealth() - _player.GetHealth()) * attack.m_damageMultiplierPerMissingHP);
            modifier *= 1f + (1f - _player.GetHealthPercentage()) * attack.m_damageMultiplierByTotalHealthMissing;
            hit.m_damage.Modify(modifier);
            _player.GetSEMan().ModifyAttack(global::Skills.SkillType.Unarmed, ref hit);
            // The vanilla total is only an input. BloodRageCombatRules.Damage recomputes it, and
            // the result replaces all damage with a single slash value scaled by the essence
            // multiplier, so other damage types from the fist are dropped.
            float totalDamage = BloodRageCombatRules.Damage(hit.GetTotalDamage(), secondary, Vampirizm.Skills.VampirismSkill.Level(_player), _player.GetSkillLevel(global::Skills.SkillType.BloodMagic));
            hit.m_damage = new HitData.DamageTypes { m_slash = totalDamage * _controller.State.Essences.AttackDamage(true) };
            hit.m_pushForce = fist.m_shared.m_attackForce * skill * attack.m_forceMultiplier;
            return hit;
        }

        internal void Update()
        {
            // Grounding is tracked even when no swing is active.
            _lunge.UpdateGrounded();
            if (!_attacking) return;
            if (_player.IsKnockedBack() || _player.IsStaggering() || _player.InDodge() || _player.IsAttached() || _player.IsSwimming() || _player.IsDead())
            { ReportMiss("attack interrupted"); Cancel(); return; }
            // Time frozen by hit-stop is added to _start, so age stands still during a freeze and
            // the swing ends later by the same amount.
            _start += _hitStop.Advance(Time.time);
            float age = Time.time - _start;
            // The window test spans from the previous frame's age to the current one, so a frame
            // that jumps across the whole window still triggers Hit.
            if (BloodRageCombatRules.InHitWindow(_previous, age, _duration, _phase)) Hit(_previous, age);
            _previous = age;
            if (age < _duration) return;
            // At the end, a miss is logged only if no character hit was requested, and _finishedAt
            // is stamped for the combo timeout.
            ReportMiss(_contactRejection); _attacking = false; _finishedAt = Time.time;
            bool attackAgain = _buffered || _heldPrimary;
            _buffered = false;
            // A held secondary takes priority over a buffered or held primary; if TryStart fails,
            // combat stays idle.
            if (_heldSecondary) { TryStart(true); return; }
            if (attackAgain) TryStart(false);
        }
        private void ReportMiss(string reason)
        {
            if (_requestedCharacterHit) return;
            float sinceDash = Time.time - _controller.Dash.LastEndedAt;
            string text = float.IsPositiveInfinity(sinceDash) ? "none" : $"{sinceDash:0.00}s";
            Plugin.LogInfo($"[RageHit] sequence={_sequence} phase={_phase} grounded={_player.IsOnGround()} sinceDash={text} no hit sent: {reason}");
        }

        private void Hit(float previous, float elapsed)
        {
            // Both ratios are clamped to the phase's hit window, and the span is sampled about
            // every 0.035 of the swing. Example: in phase 0, a frame that spans the whole
            // 0.405-0.60 window gives ceil(0.195/0.035) = 6 samples.
            float startRatio = Mathf.Clamp(previous / _duration, BloodRageCombatRules.HitWindowStart(_phase), BloodRageCombatRules.HitWindowEnd(_phase)), endRatio = Mathf.Clamp(elapsed / _duration, BloodRageCombatRules.HitWindowStart(_phase), BloodRageCombatRules.HitWindowEnd(_phase)); int samples = Mathf.Max(1, Mathf.CeilToInt((endRatio - startRatio) / 0.035f));
            Vector3 cut = _direction; AttackHands(startRatio, out Vector3 from, out Vector3 previousLeft);
            // Each sample sweeps the right hand from its last point, and the left hand as well
            // except in phase 2. The cut from the last right-hand sweep becomes the slash
            // direction for body-contact hits.
            for (int step = 1; step <= samples; step++) { AttackHands(Mathf.Lerp(startRatio, endRatio, (float)step / samples), out Vector3 to, out Vector3 left); cut = Sweep(from, to); if (_phase != 2) Sweep(previousLeft, left); from = to; previousLeft = left; }
            // A short upright capsule one metre in front of the center catches characters pressed
            // against the player, which the claw sweeps can miss.
            Vector3 targetCenter = _player.GetCenterPoint() + BloodRageMotion.Forward(_direction, _player.transform.forward) * 1f;
            DamageColliders(Physics.OverlapCapsule(targetCenter - Vector3.up * 0.45f, targetCenter + Vector3.up * 0.25f, BloodRageCombatRules.CharacterContactRadius, CharacterMask, QueryTriggerInteraction.Ignore), true, cut);
        }

        private void AttackHands(float progress, out Vector3 right, out Vector3 left)
        {
            // Hand positions come from the sampled attack clip when it is available, otherwise
            // from the procedural motion for the phase.
            if (!_animation.TryPrimaryHands(progress, out right, out left)) BloodRageMotion.Hands(_phase, progress, out right, out left);
        }

        internal void FreezeFrame(float duration)
        {
            // Hit-stop delays the swing clock only while attacking; the pose and the lunge freeze
            // whenever an animation is playing.
            if (!_attacking && !_animation.Playing) return;
            if (_attacking) _hitStop.Begin(Time.time, duration);
            _animation.FreezeFrame(duration); _lunge.Freeze(duration);
        }

        private Vector3 Sweep(Vector3 from, Vector3 end)
        {
            Collider[] hits = Physics.OverlapCapsule(BloodRageMotion.WorldPoint(_player, from, _direction), BloodRageMotion.WorldPoint(_player, end, _direction), BloodRageCombatRules.ClawSweepRadius, HitMask, QueryTriggerInteraction.Ignore);
            // The hand movement is rotated from player-local to world space by the attack facing;
            // a near-zero movement falls back to the attack direction.
            Vector3 cut = Quaternion.LookRotation(_direction) * (end - from); cut = cut.sqrMagnitude > 0.000001f ? cut.normalized : _direction;
            DamageColliders(hits, false, cut);
            return cut;
        }
        private void DamageColliders(Collider[] colliders, bool charactersOnly, Vector3 cut)
        {
            Vector3 center = _player.GetCenterPoint(); Vector3 facing = BloodRageMotion.Forward(_direction, _player.transform.forward); Vector3 lateral = Vector3.Cross(Vector3.up, facing);
            foreach (Collider collider in colliders)
            {
                GameObject target = Projectile.FindHitObject(collider);
                // Colliders are resolved to their owning object; self, objects already struck and
                // anything without IDestructible are skipped.
                if (target == null || target == _player.gameObject || _hit.Contains(target) || target.GetComponent<IDestructible>() == null) continue;
                Character character = target.GetComponent<Character>();
                if (charactersOnly && character == null) continue;
                if (character != null && !ValidTarget(_player, character)) { _contactRejection = "target excluded"; continue; }
                Vector3 point = collider.ClosestPoint(center), to = point - center;
                Vector3 contact = (character != null ? character.GetCenterPoint() : point) - center;
                // Reach is 2.8m (7.84 squared) to the collider's closest point. For characters the
                // arc is tested on their center point, and for other objects on that closest
                // point.
                if (to.sqrMagnitude > 7.84f || !BloodRageCombatRules.InForwardArc(Vector3.Dot(contact, facing), Vector3.Dot(contact, lateral))) { if (character != null) _contactRejection = "outside reach or forward arc"; continue; }
                if (Obstructed(center, point, target)) { if (character != null) _contactRejection = "obstructed at contact"; continue; }
                // The target is marked before the network-view check, so a character without a
                // valid view is not retried this swing.
                _hit.Add(target); HitData hit = _damage.Clone(); hit.m_point = point; hit.m_dir = to.sqrMagnitude > 0.001f ? to.normalized : _direction; hit.m_hitCollider = collider;
                if (character != null)
                {
                    ZNetView view = character.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) { _contactRejection = "target view unavailable"; continue; }
                    // The reward slot now expects a confirmation for this target from its current
                    // owner; characters are damaged through RequestHit, and non-characters are
                    // damaged locally below.
                    _requestedCharacterHit = true; _rewards.Expect(_sequence, view.GetZDO().m_uid.ToString(), view.GetZDO().GetOwner());
                    BloodRageNetwork.RequestHit(character, _player, _session, _sequence, _phase, hit, cut);
                }
                else target.GetComponent<IDestructible>().Damage(hit);
            }
        }

        internal static bool ValidTarget(Player attacker, Character target)
        {
            // Tamed creatures, swarm bats and registered friendlies are never targets.
            if (target == null || target == attacker || target.IsDead() || target.IsTamed() || target.GetComponent<Vampirizm.Abilities.Orb.SwarmBat>() != null || Vampirizm.Combat.FriendlyRegistry.IsListed(target)) return false;
            // Players are valid only when both sides have PvP enabled.
            if (target is Player targetPlayer) return attacker.IsPVPEnabled() && targetPlayer.IsPVPEnabled();
            // Animals with AnimalAI count, as does anything that BaseAI treats as an enemy.
            return target.GetComponent<AnimalAI>() != null || BaseAI.IsEnemy(attacker, target);
        }

        internal static bool Obstructed(Vector3 origin, Vector3 point, GameObject target)
        {
            var hits = Physics.RaycastAll(origin, point - origin, Vector3.Distance(origin, point), WallMask, QueryTriggerInteraction.Ignore);
            // Any wall hit on the segment that belongs to something other than the target blocks
            // the hit; hits on the target's own colliders are ignored.
            foreach (var hit in hits) if (Projectile.FindHitObject(hit.collider) != target) return true;
            return false;
        }

        private Character FindTarget()
        {
            Character best = null; float bestDistance = float.PositiveInfinity, bestAngle = 180;
            Vector3 origin = _player.GetCenterPoint(), lateral = Vector3.Cross(Vector3.up, _direction);
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (!ValidTarget(_player, candidate)) continue;
                Vector3 delta = candidate.GetCenterPoint() - origin;
                CapsuleCollider capsule = candidate.GetCollider();
                // The collider radius, scaled by the larger horizontal scale, widens the cone so
                // that large creatures are accepted by their edge.
                float radius = capsule != null ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z)) : 0f;
                if (!BloodRageCombatRules.InDashCone(Vector3.Dot(delta, _direction), Vector3.Dot(delta, lateral), delta.y, radius)) continue;
                float distance = delta.sqrMagnitude;
                float angle = Vector3.Angle(_direction, Vector3.ProjectOnPlane(delta, Vector3.up));
                // The nearest candidate wins, and at equal distance the one closer to the aim
                // wins. The line-of-sight raycast runs only for candidates that would improve the
                // choice.
                if (distance > bestDistance || (Mathf.Approximately(distance, bestDistance) && angle >= bestAngle)) continue;
                if (!Obstructed(_player.GetEyePoint(), candidate.GetCenterPoint(), candidate.gameObject)) { best = candidate; bestDistance = distance; bestAngle = angle; }
            }
            return best;
        }

        private float PrimaryDuration(int phase)
        {
            // Phase 2 always uses the fixed 0.40s duration; the other phases use the animator clip
            // length when one is found.
            if (phase == 2) return BloodRageCombatRules.PrimaryClipDuration(phase);
            AnimationClip clip = BloodRageAnimation.FindSource(_player.GetComponentInChildren<Animator>(), phase);
            if (clip != null) return clip.length;
            if (!_warnedDuration) { _warnedDuration = true; Plugin.Warn("Blood Rage: Skoll and Hati attack clip unavailable; using procedural claw fallback."); }
            return BloodRageCombatRules.PrimaryClipDuration(phase);
        }

        internal void Confirm(long sender, int session, int sequence, ZDOID target, bool donor, Vector3 point, Vector3 cut, bool heavy)
        {
            if (!_controller.BloodRage.Active) return;
            bool experience, splash;
            // Rewards checks the session, swing, target and sender. Experience is true for the
            // first confirmed target of a swing, splash for up to four donor targets, and blood
            // for the first donor.
            bool blood = _rewards.Confirm(session, sequence, target.ToString(), sender, Time.time, donor, out experience, out splash);
            // Hit-stop applies only while that same swing is still running.
            if (experience && _attacking && sequence == _sequence)
                _player.FreezeFrame(heavy ? BloodRageCombatRules.HeavyHitStop : BloodRageCombatRules.LightHitStop);
            if (experience && heavy && GameCamera.instance != null) GameCamera.instance.AddShake(point, 7, 0.8f, false);
            if (splash) BloodRageNetwork.PublishSplash(_player, point, cut, heavy);
            if (blood) _controller.AddBlood(BloodRageCombatRules.Reward);
            if (experience) EffectSpawner.Spawn(donor ? "sfx_weapons_blood_impact" : "sfx_unarmed_hit", point, Quaternion.identity, 1, true);
            if (experience) _player.RaiseSkill(global::Skills.SkillType.Unarmed, _player.m_unarmedWeapon.m_itemData.m_shared.m_attack.m_raiseSkillAmount * 1.5f);
        }

        internal void FixedStep(float dt)
        {
            _lunge.FixedStep(dt);
        }
        internal void PrimaryStep(float dt)
        {
            _lunge.PrimaryStep(dt);
        }
        internal void RestorePose() => _animation.Restore();
        internal void Animate() => _animation.Apply();
        internal void UpdateTrails(IReadOnlyList<Transform> right, IReadOnlyList<Transform> left) => _animation.UpdateTrails(right, left);
        /// <summary>
        /// Remote playback back-dates the start by the reported age so the pose stays in step with
        /// the attacker.
        /// </summary>
        internal void Observe(int phase, float duration, float age, Vector3 direction) => _animation.Start(phase, duration, Time.time - age, direction);

        internal void Cancel()
        {
            // Only a live swing by the local player broadcasts a cancel.
            if (_attacking && _player == Player.m_localPlayer) BloodRageNetwork.PublishCancel(_player, _session, _sequence);
            _attacking = _buffered = _heldPrimary = _heldSecondary = false; _phase = -1; _hitStop.Clear(); _lunge.End(); _animation.Clear();
        }
        internal void End()
        {
            Cancel(); _rewards.Reset(0); _session = 0; _profile = null;
            ItemDrop.ItemData right = _right, left = _left; _right = _left = null;
            // Items are restored only for the local living player, and each only if it is still in
            // the inventory.
            if (_player != Player.m_localPlayer || _player.IsDead() || _player.GetInventory() == null) return;
            if (right != null && _player.GetInventory().ContainsItem(right)) _player.EquipItem(right, false);
            // The left item is skipped when it is the same object as the right one.
            if (left != null && left != right && _player.GetInventory().ContainsItem(left)) _player.EquipItem(left, false);
        }
    }
}
