using HarmonyLib;
using UnityEngine;

namespace Vampirizm.Abilities {
    // One owner-side slip: either the grounded primary jab that follows the strike's travel
    // curve, or a charge that hops and then dashes toward its target. Obstructions ahead cap
    // the distance; a blocked charge ends.
    internal sealed class BloodRageLunge {
        /// <summary>
        /// Surface normals with y at or above 0.5 (slopes of 60° or flatter) count as walkable
        /// floor.
        /// </summary>
        private const float WalkableNormalY = 0.5f;

        // Low steps the primary slip may ride over. Anything blocking above this height still stops it.
        private const float StepClearance = 0.3f;
        /// <summary>
        /// These read private Character fields by name through Harmony, so the strings must match
        /// the game's field names.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");
        private static readonly AccessTools.FieldRef<Character, Vector3> CurrentVel = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
        private static readonly int Mask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece",
            "terrain", "blocker", "vehicle", "character", "character_net", "character_noenv");
        private readonly Player _player;
        private bool _active;
        private bool _airUsed;
        private bool _primary;               // earthbound Ashen Jab: this slip travels its distance over the whole swing
        private bool _hopPending;            // a grounded charge still owes its hop
        private bool _dashing;
        private Character _target;
        private Vector3 _direction;
        private float _remaining;
        private float _until;
        private float _started;
        private float _speed;
        private float _attackSpeed;
        private float _frozenUntil;
        private float _stepDistance;          // ground metres this strike's curve covers
        private float _stepTravelled;         // travel already written this strike
        private float _stepDuration;          // animation seconds the curve spans
        private int _stepPhase;
        private int _stepFrames;
        private string _blockedBy;
        private Vector3 _stepOrigin;

        internal BloodRageLunge(Player player) {
            _player = player;
        }

        internal void UpdateGrounded() {
            if (_player.IsOnGround()) _airUsed = false;
        }

        // The earthbound primary jab slips along the strike's travel curve over the first part
        // of the swing. It only starts while the player stands on the ground.
        internal void BeginStep(Vector3 aim, int phase, float duration) {
            if (!_player.IsOnGround() || duration <= 0f) return;
            _primary = true;
            _frozenUntil = 0f;
            _direction = BloodRageMotion.Forward(aim, _player.transform.forward);
            _stepDistance = BloodRageStrikeRules.StepDistance(phase);
            _stepTravelled = 0f; _stepPhase = phase; _stepFrames = 0; _blockedBy = null;
            _stepOrigin = _player.transform.position;
            _stepDuration = duration;
            // No air hop: the lunge must not lift the player out of the strike animation.
            _started = Time.time;
            // The jab ends at 55% of the animation, the settle point where the travel curve
            // reaches 1.
            _until = _started + duration * BloodRageStrikeRules.Settle;
            _active = true;
        }
        internal void Begin(Vector3 aim, Character target, float attackSpeed) {
            bool grounded = _player.IsOnGround();
            // A tap or two of midair control closes every doorway to hop-hopping across a gap: after
            // any airborne charge, the follow-up must wait for solid ground.
            if (!grounded && _airUsed) return;
            // An airborne charge spends the air allowance until UpdateGrounded sees the ground
            // again.
            if (!grounded) _airUsed = true;
            _primary = false;
            _frozenUntil = 0f;
            _direction = BloodRageMotion.Forward(aim, _player.transform.forward);
            if (_direction.sqrMagnitude < 0.001f) return;
            _started = Time.time;
            _attackSpeed = attackSpeed;
            // The charge lasts 0.48 s of animation time divided by attack speed: 0.4 s real at
            // speed 1.2.
            _until = _started + (BloodRageCombatRules.SecondaryDashAt + BloodRageCombatRules.LungeDuration) / attackSpeed;
            _target = target;
            // Grounded charges hop before they dash.
            _hopPending = grounded;
            _dashing = false;
            _active = true;
        }

        private void StartDash() {
            _dashing = true;
            Character target = _target;
            _target = null;
            CapsuleCollider capsule = target != null ? target.GetCollider() : null;
            // The aim point is the target capsule's closest point to the player, or the target's
            // centre without a capsule, or one metre ahead when there is no target.
            Vector3 point = capsule != null ? capsule.ClosestPoint(_player.GetCenterPoint()) : target != null ? target.GetCenterPoint() : _player.GetCenterPoint() + _direction;
            // Dash length is the forward distance to that point minus the player's radius and a
            // 0.1 m gap, clamped to 0–7 m. Without a target it is the full 7 m.
            _remaining = target != null ? Mathf.Clamp(Vector3.Dot(point - _player.GetCenterPoint(), _direction) - _player.GetRadius() - 0.1f, 0f, BloodRageCombatRules.LungeDistance) : BloodRageCombatRules.LungeDistance;
            // At attack speed 1, 7 m takes 0.3 s, exactly the 0.18–0.48 dash span.
            _speed = 23.333332f * _attackSpeed;
        }
        internal void Freeze(float duration) {
            if (!_active || duration <= 0f) return;
            _frozenUntil = Time.time + duration;
        }
        private bool Frozen(float dt) {
            // While frozen, shift the slip's timeline so the frozen time is not counted.
            if (Time.time >= _frozenUntil) return false;
            // Moving both ends forward keeps the remaining slip time intact after the freeze.
            _started += dt; _until += dt;
            return true;
        }
        internal void FixedStep(float dt) {
            // Primary jabs are driven by PrimaryStep instead.
            if (_primary || !_active || dt <= 0f) return;
            if (Interrupted() || Time.time >= _until) {
                End();
                return;
            }
            var body = Body(_player);
            if (body == null) { End(); return; }
            if (Frozen(dt)) {
                // A frozen charge keeps only vertical velocity, so gravity and the hop still act.
                body.linearVelocity = Vector3.up * body.linearVelocity.y;
                return;
            }
            float elapsed = (Time.time - _started) * _attackSpeed;
            // Elapsed time is scaled by attack speed. The hop fires at 0.12 and returns, so the
            // dash does not overwrite the jump velocity this tick.
            if (_hopPending && elapsed >= BloodRageCombatRules.SecondaryHopAt) {
                _hopPending = false;
                if (_player.IsOnGround()) {
                    var liftedVelocity = body.linearVelocity;
                    liftedVelocity.y = BloodRageCombatRules.SecondaryHopSpeed;
                    _player.ForceJump(liftedVelocity, false);
                    _player.GetZAnim().SetBool("onGround", false);
                    _player.GetZAnim().SetTrigger("jump");
                    _airUsed = true;
                    return;
                }
            }
            // The dash begins at scaled time 0.18, after the hop.
            if (elapsed < BloodRageCombatRules.SecondaryDashAt) return;
            if (!_dashing) StartDash();
            // The last tick is clipped to the time left, so the charge never overruns _until.
            float step = Mathf.Min(_remaining, _speed * Mathf.Min(dt, _until - Time.time));
            if (!TryAdvance(dt, step, out Vector3 horizontal, out float moved)) return;
            _remaining -= moved;
            horizontal.y = body.linearVelocity.y;
            body.linearVelocity = horizontal;
        }

        private bool Interrupted() =>
            _player.IsDead() || _player.IsStaggering() || _player.InDodge() || _player.IsKnockedBack() ||
            _player.IsTeleporting() || _player.IsAttached() || _player.IsSwimming();

        internal void PrimaryStep(float dt) {
            if (!_primary || !_active) return;
            // Ashen Jab only moves underfoot: the moment the player leaves the ground, end the
            // slip rather than keep pushing.
            if (!_player.IsOnGround()) { End("airborne"); return; }
            var body = Body(_player);
            if (body == null) { End("no body"); return; }
            _stepFrames++;
            if (Frozen(dt)) {
                Write(body, Vector3.zero);
                return;
            }
            float progress = (Time.time - _started) / _stepDuration;
            if (progress >= BloodRageStrikeRules.Settle) { End("settled"); return; }

            // The step is the curve's target minus the travel already written, so distance refused
            // by a block is retried on later ticks.
            float step = BloodRageStrikeRules.Travel(progress) * _stepDistance - _stepTravelled;
            // Steps under half a millimetre are skipped.
            if (step <= 0.0005f) return;
            if (!TryAdvance(dt, step, out Vector3 horizontal, out float moved)) return;

            _stepTravelled += moved;
            Write(body, horizontal);
        }

        private void Write(Rigidbody body, Vector3 horizontal) {
            // Take over horizontal velocity outright: the curve owns this slip's motion.
            // The vanilla ground-follow projects m_currentVel through the slope under the stance
            // every tick, so cancel its horizontal contribution too — else the slip is halved
            // uphill and doubled downhill.
            var bodyVelocity = body.linearVelocity;
            var followed = CurrentVel(_player);
            // This is the ground-follow feed: the horizontal difference between m_currentVel and
            // the body's velocity. Tiny values and those above 20 m/s are left alone.
            var carried = new Vector3(followed.x - bodyVelocity.x, 0f, followed.z - bodyVelocity.z);
            if (carried.sqrMagnitude > 0.0001f && carried.magnitude <= 20f)
                body.AddForce(-carried, ForceMode.VelocityChange);   // only the ground's own feed

            var velocity = bodyVelocity;
            velocity.x = horizontal.x; velocity.z = horizontal.z;
            // Uphill slips keep at least the slope's upward speed.
            if (horizontal.y > 0f) velocity.y = Mathf.Max(velocity.y, horizontal.y);
            body.linearVelocity = velocity;
        }

        // Checks the way ahead with the player's capsule and returns the velocity that covers the
        // allowed distance this tick. The primary slip follows the ground and ignores walkable surfaces.
        private bool TryAdvance(float dt, float distance, out Vector3 velocity, out float moved) {
            velocity = Vector3.zero; moved = 0f;
            if (!_active || dt <= 0f || distance <= 0f) return false;
            if (Time.time >= _until || Interrupted()) { End("interrupted"); return false; }
            var body = Body(_player);
            var capsule = _player.GetCollider();
            if (body == null || capsule == null) { End("no capsule"); return false; }

            // A primary slip turns its ground normals to account: the player's own ground
            // follow applies the same projection every tick.
            Vector3 advance = _primary
                ? Vector3.ProjectOnPlane(_direction, GroundNormal(_player)).normalized
                : _direction;

            // Cast a slightly thinner capsule so surfaces flush with the body are not hit at zero distance.
            var scale = capsule.transform.lossyScale;
            float radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
            float ball = radius * 0.95f;
            // The distance from the capsule centre to each end sphere's centre, never negative.
            float half = Mathf.Max(0f, capsule.height * Mathf.Abs(scale.y) * 0.5f - radius);
            Vector3 centre = capsule.transform.TransformPoint(capsule.center), top = centre + Vector3.up * half;
            // Primary slips raise the capsule bottom by the step clearance so low steps do not block them.
            Vector3 bottom = _primary ? centre - Vector3.up * Mathf.Max(-half, half - StepClearance) : centre - Vector3.up * half;

            // Already pressed into a surface that faces the move: do not push further.
            foreach (var hit in Physics.OverlapCapsule(top, bottom, ball, Mask, QueryTriggerInteraction.Ignore)) {
                if (hit.attachedRigidbody == body || hit.transform.IsChildOf(_player.transform)) continue;
                if (!Physics.ComputePenetration(capsule, capsule.transform.position, capsule.transform.rotation,
                        hit, hit.transform.position, hit.transform.rotation, out var away, out float depth)) continue;
                // Overlaps shallower than 2 cm, surfaces not facing against the move, and walkable
                // floors do not stop the slip.
                if (depth <= 0.02f || Vector3.Dot(away, advance) >= -0.05f || away.y >= WalkableNormalY) continue;
                Block(hit);
                return false;
            }

            // Surfaces don't carry the move, they end it: the nearest hit ahead caps the distance.
            Collider blocker = null;
            // Casting 5 cm past the step lets a stop leave a 5 cm gap before the surface.
            foreach (var hit in Physics.CapsuleCastAll(top, bottom, ball, advance, distance + 0.05f, Mask, QueryTriggerInteraction.Ignore)) {
                if (hit.rigidbody == body || hit.collider.transform.IsChildOf(_player.transform)) continue;
                if (Vector3.Dot(hit.normal, advance) >= -0.01f) continue;
                if (_primary && hit.normal.y >= WalkableNormalY) continue;
                float allowed = Mathf.Max(0f, hit.distance - 0.05f);
                if (allowed >= distance) continue;
                distance = allowed; blocker = hit.collider;
            }
            // A remaining distance under 5 mm counts as blocked.
            if (distance <= 0.005f) { Block(blocker); return false; }

            moved = distance;
            // The velocity covers exactly the allowed distance in one physics tick.
            velocity = advance * (distance / dt);
            return true;
        }
        // Record why the slip stopped; a blocked charge ends at once.
        private void Block(Collider blocker) {
            // Only the first blocker of a jab is kept; BeginStep clears it.
            if (_blockedBy == null) _blockedBy = blocker != null ? blocker.name : "overlap";
            if (!_primary) End("blocked");
        }

        internal void End() => End("cancel");

        private void End(string reason) {
            if (_active && _primary) {
                float slipped = Vector3.Dot(_player.transform.position - _stepOrigin, _direction);
                Plugin.LogInfo($"[RageStep] phase={_stepPhase} requested={_stepTravelled:0.000} actual={slipped:0.000} "
                    + $"target={_stepDistance:0.00}m frames={_stepFrames} end={reason} blocked={_blockedBy ?? "none"} grounded={_player.IsOnGround()}");
            }
            if (_active && !_primary && _dashing) {
                var body = Body(_player);
                // An ended dash drops its horizontal speed but keeps the vertical one, so the
                // player falls naturally.
                if (body != null) body.linearVelocity = Vector3.up * body.linearVelocity.y;
            }
            _active = _hopPending = _dashing = false;
            _frozenUntil = 0f;
            _target = null;
        }
    }
}
