/*
 * Runs the player's bite and blood drain. A press picks the nearest eligible character in range
 * and in sight: ahead of the player on foot, in any direction in bat form. DrainApproach may then
 * rush the player toward it. Biting a player sends one network request, then plays the animation
 * and starts the cooldown. For other characters a drain session starts: Update sends one drain
 * request at a time through DrainNetwork, and OnResult checks each reply against DrainTracker,
 * adds blood, raises the skill and schedules the next tick. Draining can stop while the bite
 * itself continues until its maximum duration. End releases the target, clears the drink target,
 * stops the emote and starts the cooldown.
 */
using HarmonyLib;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Feeding;
using Vampirizm.Networking;
using Vampirizm.Skills;

namespace Vampirizm.Abilities
{
    internal sealed class DrainAbility
    {
        /// <summary>
        /// Added to the reach when checking whether an ongoing bite's target escaped, so small
        /// shifts don't break the bite.
        /// </summary>
        private const float RangeTolerance = 0.75f;
        /// <summary>
        /// Bat-form reach used for the final check after a swoop and for the escape check, instead
        /// of the wider BatRange used to find a target.
        /// </summary>
        private const float BatBiteReach = 1f;
        /// <summary>
        /// A health drop larger than this fraction of max health between two checks interrupts the
        /// bite. With max health 100, losing more than 10 in one Update counts.
        /// </summary>
        private const float SignificantHitFraction = 0.1f;

        /// <summary>
        /// Layers that block line of sight. Character layers are not included, so other creatures
        /// don't hide a target.
        /// </summary>
        private static readonly int SightMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "blocker");
        /// <summary>
        /// These accessors read and write private Character fields by name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir = AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        private static readonly System.Action<Player> StopEmote = AccessTools.MethodDelegate<System.Action<Player>>(
            AccessTools.Method(typeof(Player), "StopEmote"));
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorRef = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        internal bool Active
        {
            // Busy while biting, while the rush runs, or while a bat swoop waits for its final
            // check. Input ignores presses in all three cases.
            get { return _active || _approach.Active || _batApproachTarget != null; }
        }

        private readonly Player _player;
        private readonly ZNetView _view;
        private readonly VampireController _controller;
        private readonly DrainApproach _approach;
        private Character _batApproachTarget;
        private readonly DrainTracker _tracker = new DrainTracker();
        private Character _target;
        private bool _active;
        private bool _emote;
        private float _emoteSpeed;
        private bool _draining;
        private float _started;
        private float _nextTick;
        private float _sentAt;
        private float _cooldownUntil;
        private float _lastHealth;

        internal DrainAbility(Player player, VampireController controller)
        {
            _player = player;
            _view = player.GetComponent<ZNetView>();
            _controller = controller;
            _approach = new DrainApproach(player);
        }

        internal void Input(bool pressed)
        {
            if (pressed && !Active)
            {
                TryStart();
            }
        }

        private void TryStart()
        {
            VampireConfig config = Plugin.Instance.Settings;
            if (Time.time < _cooldownUntil)
            {
                _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_bite_cooldown");
                return;
            }
            if (!CanBite())
            {
                return;
            }

            bool flying = _controller.BatForm.Active;
            // Bat form uses the fixed DrainRules.BatRange, while on foot the configured bite range
            // applies.
            float range = flying ? DrainRules.BatRange : config.BiteRange.Value;
            Character target = FindTarget(range, flying);
            if (target == null)
            {
                _player.Message(MessageHud.MessageType.Center, "$vampirizm_bite_no_target");
                return;
            }
            // Checked before the approach so a full bar doesn't trigger the rush either.
            if (!(target is Player) && BloodRules.IsFull(_controller.State.Blood, _controller.Capacity))
            {
                _player.Message(MessageHud.MessageType.Center, "$vampirizm_blood_full");
                return;
            }
            // Begin can decline, for example when swimming or already close enough. On foot the
            // bite starts at once either way, while in bat form it waits for Update to see the
            // approach finish.
            _approach.Begin(target, flying);
            if (flying)
            {
                _batApproachTarget = target;
                return;
            }
            StartBite(target);
        }

        private bool CanBite()
        {
            // Biting is refused while the controller disallows changes, during a dash, or while
            // attacking, dodging, knocked back, attached, staggering or teleporting.
            return _controller.CanChange && !_controller.Dash.Active && !_player.InAttack() && !_player.InDodge()
                && !_player.IsKnockedBack() && !_player.IsAttached() && !_player.IsStaggering() && !_player.IsTeleporting();
        }

        private void StartBite(Character target)
        {
            VampireConfig config = Plugin.Instance.Settings;
            Player targetPlayer = target as Player;
            if (targetPlayer != null)
            {
                // Player targets get only a bite request over the network, with no local session,
                // and the cooldown starts right away.
                DrainNetwork.RequestBite(targetPlayer, _player.GetZDOID(), _player.GetPlayerName());
                PlayAnimation();
                _cooldownUntil = Time.time + config.BiteCooldown.Value;
                return;
            }

            _target = target;
            _active = true;
            _draining = true;
            _emoteSpeed = 0f;
            // Random session base so a new bite doesn't reuse an earlier session number.
            _tracker.Start(UnityEngine.Random.Range(1, int.MaxValue));
            _started = Time.time;
            // The first drain tick is due on the next Update.
            _nextTick = Time.time;
            // Baseline health for the hit check in InterruptReason.
            _lastHealth = _player.GetHealth();
            VampireNetwork.SetDrinkTarget(_view, target.GetZDOID());
            string emote = config.BiteEmote.Value.Trim().ToLowerInvariant();
            // The emote is used only when configured non-empty, outside bat form, and when
            // StartEmote succeeds. Otherwise the interact animation plays.
            _emote = emote.Length > 0 && !_controller.BatForm.Active && _player.StartEmote(emote, IsOneShot(emote));
            if (!_emote)
            {
                PlayAnimation();
            }
        }

        internal void Update()
        {
            if (!_controller.IsActiveVampire || !_controller.CanChange)
            {
                // Any rush is cancelled once the player stops being an active vampire or may not
                // change.
                _approach.End();
            }
            _approach.Update();
            // The swoop has ended, whether completed, declined or interrupted, so the pending
            // target gets its final check.
            if (_batApproachTarget != null && !_approach.Active)
            {
                Character pending = _batApproachTarget;
                _batApproachTarget = null;
                // Form or grounding changed mid-swoop: the new form's own rules decide.
                if (_controller.IsActiveVampire && _controller.BatForm.Active && !_player.IsSwimming() && CanBite())
                {
                    // The final check uses BatBiteReach of 1 m, not the full BatRange, so the
                    // swoop must end close to the target.
                    if (IsCandidate(pending, BatBiteReach, out _))
                    {
                        StartBite(pending);
                    }
                    else
                    {
                        _player.Message(MessageHud.MessageType.Center, "$vampirizm_bite_escaped");
                    }
                }
            }
            if (!_active)
            {
                return;
            }
            // Null means carry on. An empty string ends the bite silently, since End shows only
            // non-empty messages.
            string interrupt = InterruptReason();
            if (interrupt != null)
            {
                End(interrupt);
                return;
            }
            FaceTarget();
            UpdateEmoteSpeed();
            VampireConfig config = Plugin.Instance.Settings;
            if (!_draining)
            {
                // Draining has stopped: the bite ends once its maximum duration has passed.
                if (Time.time - _started > config.BiteMaxDuration.Value)
                {
                    End();
                }
                return;
            }
            float interval = config.BiteInterval.Value;
            if (_tracker.Awaiting)
            {
                // Only one request is outstanding at a time. With no reply within the timeout
                // derived from the interval, draining stops but the bite stays active until its
                // maximum duration.
                if (Time.time - _sentAt > DrainNetwork.Timeout(interval))
                {
                    StopDraining("$vampirizm_bite_lost");
                }
                return;
            }
            if (Time.time < _nextTick)
            {
                return;
            }
            _sentAt = Time.time;
            // _tracker.Next() advances the tick number that OnResult later matches with Confirm.
            DrainNetwork.RequestDrain(_target, _player, _tracker.Session, _tracker.Next());
        }

        internal void OnResult(int session, int tick, DrainStatus status, float blood, bool xpAllowed, bool died)
        {
            // Replies from other sessions, unexpected ticks, or arriving after the bite ended are
            // ignored.
            if (!_active || !_tracker.Confirm(session, tick))
            {
                return;
            }
            if (status == DrainStatus.Expired || status == DrainStatus.Stale)
            {
                // Expired and Stale replies quietly stop draining but leave the bite running.
                StopDraining(null);
                return;
            }
            if (status != DrainStatus.Ok)
            {
                End(StatusMessage(status));
                return;
            }
            VampireConfig config = Plugin.Instance.Settings;
            // XP is based on the blood actually gained as returned by AddBlood, not on the amount
            // offered.
            float gained = _controller.AddBlood(blood);
            float xp = DrainRules.Experience(gained, config.XpPerBlood.Value, xpAllowed);
            if (xp > 0f)
            {
                _player.RaiseSkill(VampirismSkill.Type, xp);
            }
            // Without an emote, the interact animation replays on each confirmed tick after the
            // first, which StartBite already played.
            if (!_emote && tick > 1)
            {
                PlayAnimation();
            }
            float maxDuration = config.BiteMaxDuration.Value;
            float interval = config.BiteInterval.Value;
            if (died)
            {
                End("$vampirizm_bite_victim_died");
                return;
            }
            // A full bar stops draining.
            if (BloodRules.IsFull(_controller.State.Blood, _controller.Capacity))
            {
                StopDraining("$vampirizm_blood_full");
                return;
            }
            // Draining stops after the number of ticks DrainRules derives from the maximum
            // duration and the interval.
            if (tick >= DrainRules.SessionTicks(maxDuration, interval))
            {
                StopDraining(null);
                return;
            }
            // The next tick is scheduled from the bite's start, not from the reply, so slow
            // replies don't push later ticks back. If a reply arrives after that time, the next
            // request goes out on the following Update.
            _nextTick = _started + DrainRules.TickOffset(tick + 1, maxDuration, interval);
        }

        private void StopDraining(string message)
        {
            // Only the ticks stop here. Facing, emote and interrupt checks continue until the
            // maximum duration or End.
            _draining = false;
            if (!string.IsNullOrEmpty(message))
            {
                _player.Message(MessageHud.MessageType.Center, message);
            }
        }

        private void UpdateEmoteSpeed()
        {
            if (!_emote || !_player.InEmote())
            {
                return;
            }
            VampireConfig config = Plugin.Instance.Settings;
            // Without a configured speed, the rest of the emote clip is stretched over the remaining bite time.
            if (_emoteSpeed <= 0f)
            {
                _emoteSpeed = config.BiteEmoteSpeed.Value;
                Animator animator = AnimatorRef(_player);
                float remaining = config.BiteMaxDuration.Value - (Time.time - _started);
                if (_emoteSpeed <= 0f && animator != null && remaining > 0.1f)
                {
                    AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                    // The unplayed part of the current clip in seconds. For example, a 4 s clip at
                    // normalized time 0.25 has 3 s left, and with 6 s of bite remaining the speed
                    // becomes 0.5, clamped to 0.05–2.
                    float length = state.length * (1f - Mathf.Repeat(state.normalizedTime, 1f));
                    _emoteSpeed = length > 0f ? Mathf.Clamp(length / remaining, 0.05f, 2f) : 1f;
                }
                if (_emoteSpeed <= 0f)
                {
                    _emoteSpeed = 1f;
                }
            }
            // The speed is reapplied on every Update while the emote plays.
            _player.GetZAnim().SetSpeed(_emoteSpeed);
        }

        internal void End(string message = null)
        {
            // End cancels the rush and any pending swoop even when no bite is active, so it also
            // aborts a windup.
            _approach.End();
            _batApproachTarget = null;
            if (!_active)
            {
                return;
            }
            _active = false;
            // The release carries the session number so the target side can match it.
            DrainNetwork.RequestRelease(_target, _tracker.Session);
            _target = null;
            if (Plugin.Instance != null)
            {
                _cooldownUntil = Time.time + Plugin.Instance.Settings.BiteCooldown.Value;
            }
            VampireNetwork.SetDrinkTarget(_view, ZDOID.None);
            // The emote is stopped only while the view is valid, and the animation speed is reset
            // to 1 after UpdateEmoteSpeed changed it.
            if (_emote && _view != null && _view.IsValid())
            {
                StopEmote(_player);
                _player.GetZAnim().SetSpeed(1f);
            }
            _emote = false;
            if (!string.IsNullOrEmpty(message) && _player != null)
            {
                _player.Message(MessageHud.MessageType.Center, message);
            }
        }

        private string InterruptReason()
        {
            VampireConfig config = Plugin.Instance.Settings;
            if (!_controller.IsActiveVampire || !_controller.CanChange || _player.IsTeleporting())
            {
                return "";
            }
            if (_player.IsStaggering())
            {
                return "$vampirizm_bite_interrupted";
            }
            float health = _player.GetHealth();
            // Compares against the previous check's health, which is then updated, so only the
            // drop since the last Update counts and gradual damage doesn't interrupt.
            bool hit = _lastHealth - health > _player.GetMaxHealth() * SignificantHitFraction;
            _lastHealth = health;
            if (hit)
            {
                // Took a hit mid-bite: the fangs came out of the throat.
                return "$vampirizm_bite_interrupted";
            }
            // A missing, dead or invalid target ends the bite without a message.
            if (_target == null || _target.IsDead() || !_target.GetComponent<ZNetView>().IsValid())
            {
                return "";
            }
            // With bite range 2 the limit becomes 2.75 m, compared squared against 7.5625.
            float range = (_controller.BatForm.Active ? BatBiteReach : config.BiteRange.Value) + RangeTolerance;
            if (DrainTargeting.DistanceSquared(_player, _target) > range * range || !InSight(_target))
            {
                return "$vampirizm_bite_escaped";
            }
            return null;
        }

        private Character FindTarget(float range, bool batForm)
        {
            Character best = null;
            float bestDistanceSquared = float.MaxValue;
            Vector3 forward = _player.GetLookDir();
            forward.y = 0f;
            // If the look direction is nearly vertical or zero after flattening, the transform's
            // forward is used instead.
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = _player.transform.forward;
            }
            forward.Normalize();
            foreach (Character character in Character.GetAllCharacters())
            {
                float distanceSquared;
                // Candidates no closer than the current best are skipped, so the nearest eligible
                // character wins.
                if (!IsCandidate(character, range, out distanceSquared) || distanceSquared >= bestDistanceSquared)
                {
                    continue;
                }
                if (!batForm)
                {
                    Vector3 direction = character.transform.position - _player.transform.position;
                    direction.y = 0f;
                    // A target almost straight above or below counts as fully aligned.
                    float alignment = direction.sqrMagnitude > 0.0001f ? Vector3.Dot(forward, direction.normalized) : 1f;
                    if (!DrainRules.IsInScan(distanceSquared, alignment, range))
                    {
                        continue;
                    }
                }
                bestDistanceSquared = distanceSquared;
                best = character;
            }
            return best;
        }

        private bool IsCandidate(Character character, float range, out float distanceSquared)
        {
            distanceSquared = float.MaxValue;
            if (character == null || character == _player || character.IsDead())
            {
                return false;
            }
            // Non-player characters must be allowed donors. Players skip this check but face all
            // the others.
            if (!(character is Player) && !DonorRegistry.CanFeed(character))
            {
                return false;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }
            distanceSquared = DrainTargeting.DistanceSquared(_player, character);
            return distanceSquared <= range * range && InSight(character);
        }

        private bool InSight(Character character)
        {
            // Sight is blocked when any SightMask collider lies between the player's eye and the
            // target's centre.
            return !Physics.Linecast(_player.GetEyePoint(), character.GetCenterPoint(), SightMask);
        }

        internal void FixedStep(float dt, Vector3 walkingVelocity)
        {
            // Meant to be called from the physics step, and forwards the step to the rush.
            _approach.FixedStep(dt, walkingVelocity);
        }

        private void FaceTarget()
        {
            Vector3 toward = _target.GetCenterPoint() - _player.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude < 0.001f)
            {
                return;
            }
            // Both the look-direction field and the transform rotation are set so aim and body
            // agree. The direction is flattened, so there is no pitch.
            LookDir(_player) = toward.normalized;
            _player.transform.rotation = Quaternion.LookRotation(toward.normalized);
        }

        private void PlayAnimation()
        {
            _player.GetZAnim().SetTrigger("interact");
        }

        private static bool IsOneShot(string emote)
        {
            Emotes type;
            if (!System.Enum.TryParse(emote, true, out type))
            {
                // Names that don't parse as an emote, and emotes without the attribute, count as
                // one-shot.
                return true;
            }
            Emote info = Utils.GetAttributeOfType<Emote>(type);
            return info == null || info.OneShot;
        }

        private static string StatusMessage(DrainStatus status)
        {
            switch (status)
            {
                case DrainStatus.Busy:
                    return "$vampirizm_bite_busy";
                case DrainStatus.NotDonor:
                    return "$vampirizm_bite_forbidden";
                case DrainStatus.TooFar:
                    return "$vampirizm_bite_escaped";
                case DrainStatus.Dead:
                    return "$vampirizm_bite_victim_died";
                case DrainStatus.Expired:
                    // Expired gets no message, and any status not listed gets the lost message.
                    return null;
                default:
                    return "$vampirizm_bite_lost";
            }
        }
    }

    /// Rushes the vampire up to the bite target during the windup, on foot or in flight.
    internal sealed class DrainApproach
    {
        /// <summary>
        /// FixedStep stops the rush after Duration of accumulated physics time. Update forces an
        /// end only after Duration + Latency (0.33 s) of real time.
        /// </summary>
        private const float Duration = 0.18f;
        private const float Latency = 0.15f;
        /// <summary>
        /// The gap kept from obstacles and from the target.
        /// </summary>
        private const float Clearance = 0.05f;
        private const float StepHeight = 0.3f;
        /// <summary>
        /// Unlike SightMask this includes character layers, so other bodies stop the rush.
        /// </summary>
        private static readonly int Mask = LayerMask.GetMask(
            "Default", "Default_small", "static_solid", "piece", "terrain", "blocker", "vehicle",
            "character", "character_net", "character_noenv");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel =
            AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            AccessTools.FieldRefAccess<Character, Vector3>("m_lookDir");
        private readonly Player _player;
        private Character _target;
        private bool _flying;
        private Vector3 _direction;
        private float _distance;
        private float _travelled;
        private float _elapsed;
        private float _until;

        internal bool Active { get; private set; }

        internal DrainApproach(Player player)
        {
            _player = player;
        }

        internal void Begin(Character target, bool flying)
        {
            // Any earlier rush is cancelled first. Every early return below leaves Active false.
            End();
            if (_player.IsSwimming())
            {
                return;
            }
            // Flattened onto the horizontal plane before facing the target.
            _direction = target.transform.position - _player.transform.position;
            _direction.y = 0f;
            // If the target is almost straight above or below, an on-foot rush is dropped. A
            // flying rush continues, since it re-aims from the separation each step.
            if (_direction.sqrMagnitude >= 0.0001f)
            {
                _direction.Normalize();
                LookDir(_player) = _direction;
                _player.transform.rotation = Quaternion.LookRotation(_direction);
            }
            else if (!flying)
            {
                return;
            }

            if (flying)
            {
                // Flying distance is the straight-line separation minus clearance, clamped to
                // 0..BatRange.
                _distance = Mathf.Clamp(DrainTargeting.Separation(_player, target).magnitude - Clearance, 0f, DrainRules.BatRange);
            }
            else
            {
                Vector3 origin = _player.GetCenterPoint();
                Vector3 point = DrainTargeting.ClosestPoint(target, origin);
                // On foot the distance is measured along the flat direction to the target's
                // closest point, minus the player radius and clearance, clamped to the bite range.
                // A point 2 m ahead with radius 0.5 gives 1.45.
                _distance = Mathf.Clamp(
                    Vector3.Dot(point - origin, _direction) - _player.GetRadius() - Clearance,
                    0f, Plugin.Instance.Settings.BiteRange.Value);
            }
            // Rushes of 5 mm or less are skipped.
            if (_distance <= 0.005f)
            {
                return;
            }
            _flying = flying;
            _target = target;
            _travelled = 0f;
            _elapsed = 0f;
            _until = Time.time + Duration + Latency;
            Active = true;
        }

        internal void Update()
        {
            if (Active && (Interrupted() || Time.time >= _until))
            {
                End();
            }
        }

        internal void FixedStep(float dt, Vector3 walkingVelocity)
        {
            if (!Active || dt <= 0f)
            {
                return;
            }
            Rigidbody body = Body(_player);
            CapsuleCollider capsule = _player.GetCollider();
            if (Interrupted() || body == null || capsule == null)
            {
                End();
                return;
            }

            // The rush's time is up: stop it.
            if (_elapsed >= Duration)
            {
                Write(body, Vector3.zero, walkingVelocity);
                End();
                return;
            }
            // _elapsed is clamped, so the last step evaluates ApproachTravel exactly at Duration.
            _elapsed = Mathf.Min(_elapsed + dt, Duration);
            // This step's share is the target progress at _elapsed minus what was already
            // travelled. For example, distance 1.45 at a travel fraction of 0.5 with 0.5 travelled
            // leaves 0.225.
            float remaining = Mathf.Max(0f, _distance * DrainRules.ApproachTravel(_elapsed) - _travelled);

            Vector3 direction = _direction;
            if (_flying)
            {
                Vector3 separation = DrainTargeting.Separation(_player, _target);
                float gap = Mathf.Max(0f, separation.magnitude - Clearance);
                if (gap <= 0.005f)
                {
                    Write(body, Vector3.zero, walkingVelocity);
                    End();
                    return;
                }
                direction = separation.normalized;
                // When flying, each step re-aims at the target and is capped by the current gap,
                // so a moving target is followed without overshoot.
                remaining = Mathf.Min(remaining, gap);
            }
            else if (_player.IsOnGround())
            {
                // On the ground the rush follows the slope.
                direction = Vector3.ProjectOnPlane(_direction, GroundNormal(_player)).normalized;
            }

            float step = ClearDistance(body, capsule, direction, remaining);
            _travelled += step;
            // Velocity is set so the body covers the step in one tick: 0.1 m over dt 0.02 gives 5
            // m/s.
            Write(body, direction * (step / dt), walkingVelocity);
            if (step + 0.0001f < remaining)
            {
                // A step cut short by an obstacle ends the rush.
                End();
            }
        }

        private float ClearDistance(Rigidbody body, CapsuleCollider capsule, Vector3 direction, float distance)
        {
            bool grounded = !_flying && _player.IsOnGround();
            Vector3 scale = capsule.transform.lossyScale;
            // The capsule radius is scaled by the larger horizontal scale, and the tests use 95%
            // of it.
            float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float sweepSize = radius * 0.95f;
            // Half the distance between the centres of the capsule's end spheres, never negative.
            float half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
            // Grounded, the lower end of the sweep rises by the step height so slopes and
            // small steps don't block; the upper end still guards the head.
            Vector3 center = capsule.transform.TransformPoint(capsule.center);
            Vector3 top = center + Vector3.up * half;
            Vector3 bottom = center - Vector3.up * (grounded
                ? Mathf.Max(-half, half - StepHeight) : half);

            // The player's own colliders, children included, are skipped.
            foreach (Collider other in Physics.OverlapCapsule(top, bottom, sweepSize, Mask, QueryTriggerInteraction.Ignore))
            {
                // An existing overlap blocks only if it is deeper than 2 cm and its push-out axis
                // points against the rush direction.
                if (IsSelf(other, body)
                    || !Physics.ComputePenetration(capsule, capsule.transform.position, capsule.transform.rotation,
                        other, other.transform.position, other.transform.rotation, out Vector3 axis, out float depth)
                    || depth <= 0.02f || Vector3.Dot(axis, direction) >= -0.05f)
                {
                    continue;
                }
                // On foot, ground pushing up from below doesn't block.
                if (!_flying && axis.y >= 0.5f)
                {
                    continue;
                }
                // Any such blocking overlap stops movement for this step entirely.
                return 0f;
            }

            // The cast reaches Clearance past the step, so obstacles just beyond it still shorten
            // the step.
            foreach (RaycastHit hit in Physics.CapsuleCastAll(top, bottom, sweepSize,
                direction, distance + Clearance, Mask, QueryTriggerInteraction.Ignore))
            {
                // Hits on the player itself, surfaces facing away or edge-on, and walkable ground
                // while grounded are ignored.
                if (IsSelf(hit.collider, body) || Vector3.Dot(hit.normal, direction) >= -0.01f
                    || (grounded && hit.normal.y >= 0.5f))
                {
                    continue;
                }
                distance = Mathf.Min(distance, Mathf.Max(0f, hit.distance - Clearance));
            }
            return distance;
        }

        private bool IsSelf(Collider collider, Rigidbody body)
        {
            return collider.attachedRigidbody == body || collider.transform.IsChildOf(_player.transform);
        }

        /// On the ground the walking momentum is taken off, then the rush velocity is set.
        private void Write(Rigidbody body, Vector3 rushVelocity, Vector3 walkingVelocity)
        {
            Vector3 velocity = body.linearVelocity;
            Vector3 current = CurrentVel(_player);
            // The horizontal difference between the character's m_currentVel and the given walking
            // velocity, removed as a velocity change while grounded and capped at 20 m/s.
            Vector3 walking = new Vector3(current.x - walkingVelocity.x, 0f, current.z - walkingVelocity.z);
            if (_player.IsOnGround() && walking.sqrMagnitude > 0.0001f)
            {
                if (walking.magnitude > 20f)
                {
                    walking = walking.normalized * 20f;
                }
                body.AddForce(-walking, ForceMode.VelocityChange);
            }
            // Horizontal velocity is replaced outright by the rush velocity.
            velocity.x = rushVelocity.x;
            velocity.z = rushVelocity.z;
            if (_flying)
            {
                // Flying sets the vertical velocity too. On foot it changes only when the rush
                // climbs.
                velocity.y = rushVelocity.y;
            }
            else if (rushVelocity.y > 0f)
            {
                // Climbing: keep any faster upward speed already present.
                velocity.y = Mathf.Max(velocity.y, rushVelocity.y);
            }
            body.linearVelocity = velocity;
        }

        private bool Interrupted()
        {
            ZNetView view = _target != null ? _target.GetComponent<ZNetView>() : null;
            // Any of these conditions cancels the rush at the next Update or FixedStep.
            return _target == null || _target.IsDead() || view == null || !view.IsValid()
                || _player.IsDead() || _player.IsStaggering() || _player.IsKnockedBack()
                || _player.IsTeleporting() || _player.InDodge() || _player.IsAttached()
                || _player.IsSwimming();
        }

        internal void End()
        {
            // End leaves the body's current velocity as it is.
            Active = false;
            _target = null;
        }
    }
}
