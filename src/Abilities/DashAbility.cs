/*
 * Runs the player's dash from request to finish. TryStart checks the unlock rules, traces a path,
 * spends blood, and then starts the dash and its cooldown. While the dash is active, FixedStep
 * traces the ground one physics step ahead and sets the body's velocity toward that point. Update
 * ends the dash if the player's state changes or a timeout passes. End is idempotent and can also
 * be called from outside. The path tracing uses TraceGround, ObstacleDistance and
 * MovesIntoOverlap, which share static result buffers.
 */
using Vampirizm.Core;

namespace Vampirizm.Abilities;

// Short forward dash for an active vampire. The direction comes from the move
// intent with a look-direction fallback; the path is traced along walkable
// ground and ends at obstacles, so terrain and structures can only shorten it.
internal sealed class DashAbility
{
    private readonly Player _player;
    private readonly VampireController _controller;
    private bool _active;
    private UnityEngine.Vector3 _direction;
    private UnityEngine.Vector3 _start;
    /// <summary>
    /// Horizontal length planned at start. FixedStep ends the dash once the player has covered all
    /// but 0.05 m of it.
    /// </summary>
    private float _distance;
    private float _speed;
    /// <summary>
    /// Safety timeout set in Begin, checked by Update.
    /// </summary>
    private float _endTime;
    /// <summary>
    /// Time at which the cooldown ends, compared against Time.time.
    /// </summary>
    private float _readyAt;
    private UnityEngine.ParticleSystem _trail;

    /// <summary>
    /// Time.time when the last dash finished. It starts at negative infinity so that no dash
    /// appears to have ended before the first one.
    /// </summary>
    internal float LastEndedAt { get; private set; } = float.NegativeInfinity;

    internal DashAbility(Player player, VampireController controller)
    {
        _player = player;
        _controller = controller;
    }

    internal bool Active => _active;
    internal bool OnCooldown => UnityEngine.Time.time < _readyAt;

    internal void TryStart()
    {
        Configuration.VampireConfig settings = Plugin.Instance.Settings;

        // The busy flag covers both this ability's own conditions and the blood-rage combat state.
        AbilityBlock block = AbilityRules.Check(
            _controller.IsActiveVampire, _controller.Level, settings.DashLevel.Value,
            IsBusy() || _controller.BloodRage.Combat.Busy,
            UnityEngine.Time.time, _readyAt,
            _controller.State.Blood, settings.DashCost.Value);
        if (block == AbilityBlock.None)
        {
            var direction = Direction();
            // The full configured distance is traced before anything is spent, so a blocked path
            // costs no blood.
            float distance = TraceGround(direction, settings.DashDistance.Value, out _);
            // A path shorter than 1 m is refused as no room, even though part of it is walkable.
            if (distance < MinDistance)
                block = AbilityBlock.NoRoom;
            else if (!_controller.SpendBlood(settings.DashCost.Value))
                block = AbilityBlock.NoBlood;
            else
            {
                Begin(direction, distance, settings.DashSpeed.Value);
                // The cooldown starts only after a successful start.
                _readyAt = UnityEngine.Time.time + settings.DashCooldown.Value;
                return;
            }
        }

        // Message returns null for blocks that have no text, so those fail silently.
        string message = Message(block, settings.DashLevel.Value);
        if (message != null)
            _player.Message(MessageHud.MessageType.TopLeft, message);
    }

    private void Begin(UnityEngine.Vector3 direction, float distance, float speed)
    {
        _active = true;
        _direction = direction;
        _start = _player.transform.position;
        _distance = distance;
        // The configured speed is doubled. For example, a setting of 10 gives 20 m/s.
        _speed = speed * SpeedMultiplier;
        // The timeout allows 1.5 times the ideal travel time plus 0.1 s. For example, 6 m at 20
        // m/s takes 0.3 s, giving a 0.55 s limit.
        _endTime = UnityEngine.Time.time + distance / _speed * 1.5f + 0.1f;

        // Crouch is cleared and the jump trigger fired, so the dash plays an airborne animation.
        SetCrouch(_player, false);
        _player.GetZAnim().SetBool("onGround", false);
        _player.GetZAnim().SetTrigger("jump");
        _trail = DashTrailEffect.Play(_player.transform);
    }

    internal void Update()
    {
        if (!_active)
            return;

        // These checks run every frame. Losing vampire status, entering a blocking state, starting
        // a drain or passing the timeout all end the dash early.
        if (!_controller.IsActiveVampire || !_controller.CanChange ||
            _player.IsTeleporting() || _player.IsStaggering() ||
            _player.IsAttached() || _player.IsSwimming() ||
            _controller.Drain.Active || UnityEngine.Time.time > _endTime)
        {
            End();
        }
    }

    internal void FixedStep(float dt)
    {
        if (!_active || dt <= 0f)
            return;

        // Only horizontal travel is measured, so climbing or dropping along the path does not
        // count toward the distance.
        var travelled = _player.transform.position - _start;
        travelled.y = 0f;
        float remaining = _distance - travelled.magnitude;
        if (remaining <= 0.05f)
        {
            End();
            return;
        }

        // This step's target is traced no farther than speed × dt or what remains. For example, at
        // 20 m/s and dt 0.02 that is 0.4 m, cut to 0.3 m if only 0.3 m remains.
        var groundDistance = TraceGround(_direction,
            UnityEngine.Mathf.Min(_speed * dt, remaining), out var target);
        var step = target - _player.transform.position;
        // The dash ends if no ground lies ahead or if a capsule cast, padded by the clearance,
        // finds a wall within the step.
        if (groundDistance <= 0.01f ||
            ObstacleDistance(_player.transform.position, step.normalized, step.magnitude + Clearance) <=
            step.magnitude + Clearance)
        {
            End();
            return;
        }

        var body = Body(_player);
        // The velocity is set to cover exactly this step in one physics tick.
        body.linearVelocity = step / dt;
        // Cancel one FixedStep of gravity so the traced vertical path holds.
        if (body.useGravity)
            body.linearVelocity -= UnityEngine.Physics.gravity * dt;
        // Keep the anim off the ground.
        _player.GetZAnim().SetBool("onGround", false);
        _player.GetZAnim().SetBool("falling", false);

        // Remove friction so the stride keeps its speed.
        var collider = _player.GetCollider();
        // Friction is cleared on the player's collider material.
        if (collider != null)
        {
            collider.material.staticFriction = 0f;
            collider.material.dynamicFriction = 0f;
            collider.material.frictionCombine =
                UnityEngine.PhysicsMaterialCombine.Minimum;
        }
    }

    // Follows walkable ground forward in small samples, stopping at steep
    // surfaces or obstacles, and returns the distance covered.
    private float TraceGround(UnityEngine.Vector3 direction, float distance,
        out UnityEngine.Vector3 target)
    {
        var position = _player.transform.position;
        target = position;
        var collider = _player.GetCollider();
        // An overlap that already pushes against the direction means no distance at all.
        if (collider == null || MovesIntoOverlap(collider, direction))
            return 0f;

        // The offset of the capsule's bottom from the transform position converts between foot
        // height and transform height.
        float bottomOffset = collider.bounds.min.y - position.y;
        float travelled = 0f;
        while (travelled < distance)
        {
            float step = UnityEngine.Mathf.Min(GroundSampleSpacing, distance - travelled);
            // A full 0.25 m sample may rise or fall up to 0.35 + 0.25 × 1.2 = 0.65 m.
            float maximumClimb = StepHeight + step * MaxGroundSlope;
            var sample = target + direction * step;
            // The ray starts above the sample's foot level by the climb limit and is twice that
            // long. It therefore finds ground within ±0.65 m of the current foot height.
            int hits = UnityEngine.Physics.RaycastNonAlloc(
                sample + UnityEngine.Vector3.up * (bottomOffset + maximumClimb),
                UnityEngine.Vector3.down, Hits, maximumClimb * 2f, GroundMask,
                UnityEngine.QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the trace stops rather than trust the
            // nearest hit.
            if (hits == Hits.Length)
                break;

            float nearest = float.PositiveInfinity;
            UnityEngine.RaycastHit surface = default;
            for (int i = 0; i < hits; i++)
            {
                var hit = Hits[i];
                if (IsSelf(hit.collider) || hit.distance >= nearest)
                    continue;

                surface = hit;
                nearest = hit.distance;
            }
            // The trace stops at a gap in the ground or at a surface steeper than about 50°
            // (normal y below 0.64).
            if (float.IsPositiveInfinity(nearest) || surface.normal.y < WalkableNormalY)
                break;

            // A rounded capsule bottom on a slope sits higher than its contact point. For a 0.3 m
            // radius on a surface with normal y 0.8, the lift is 0.3 × (1.25 - 1) = 0.075 m.
            float slopeOffset = collider.radius * (1f / surface.normal.y - 1f);
            // The target is set so the capsule bottom rests a 0.02 m skin above the ground.
            sample.y = surface.point.y + slopeOffset + GroundSkin - bottomOffset;
            var advance = sample - target;
            if (ObstacleDistance(target, advance.normalized, advance.magnitude + Clearance) <=
                advance.magnitude + Clearance)
                break;

            target = sample;
            travelled += step;
        }

        // This counts horizontal sample lengths, not the 3D length of the climbed path.
        return travelled;
    }

    internal void End()
    {
        if (!_active)
            return;

        _active = false;
        // The end time is recorded even when the player is gone.
        LastEndedAt = UnityEngine.Time.time;
        DashTrailEffect.Stop(_trail);
        _trail = null;

        // Unity reports a destroyed player as null. In that case only the dash state and trail are
        // cleaned up.
        if (_player == null)
            return;

        _player.GetZAnim().SetBool("onGround", _player.IsOnGround());
        // Zeroing the velocity stops dash momentum from carrying the player past the traced end
        // point.
        var body = Body(_player);
        if (body != null)
            body.linearVelocity = UnityEngine.Vector3.zero;
    }

    /// <summary>
    /// Being active counts as busy, so a dash cannot restart itself. A dash also requires being on
    /// the ground.
    /// </summary>
    private bool IsBusy() => _active || !_controller.CanChange ||
        _controller.Drain.Active || _controller.BatForm.Active || !_player.IsOnGround() ||
        _player.IsSwimming() || _player.InAttack() || _player.InDodge() ||
        _player.IsStaggering() || _player.IsAttached() || _player.InEmote() ||
        _player.IsEncumbered() || _player.InPlaceMode() || _player.IsTeleporting() ||
        _player.IsKnockedBack();

    // Move intent first, falling back to look direction when stationary.
    private UnityEngine.Vector3 Direction()
    {
        var direction = _player.GetMoveDir();
        direction.y = 0f;
        // Move input shorter than about 0.1 counts as no input.
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = _player.GetLookDir();
            direction.y = 0f;
        }
        // The last fallback is the body's facing, flattened again below.
        if (direction.sqrMagnitude < 0.0001f)
            direction = _player.transform.forward;
        direction.y = 0f;
        return direction.normalized;
    }

    // Distance to the nearest non-walkable obstacle along the direction for the
    // body capsule placed at the given position; the capsule bottom is raised by
    // the step height so climbable rises do not count.
    private float ObstacleDistance(UnityEngine.Vector3 position, UnityEngine.Vector3 direction, float distance)
    {
        var collider = _player.GetCollider();
        if (collider == null)
            return 0f;

        var transform = collider.transform;
        // Scaling the radius by 0.9 keeps side walls that only graze the body from counting.
        float radius = collider.radius * RadiusScale;
        float halfLength = UnityEngine.Mathf.Max(0f, collider.height * 0.5f - collider.radius);
        // The capsule is shifted from the player's current spot to the queried position.
        var center = transform.TransformPoint(collider.center) + position - _player.transform.position;
        var top = center + transform.up * halfLength;
        // Raising the capsule bottom by the step height lets low ledges pass under the cast.
        var bottom = center - transform.up * halfLength + UnityEngine.Vector3.up * StepHeight;
        // A short capsule whose raised bottom passes the top collapses to a sphere at the top.
        if (bottom.y > top.y)
            bottom = top;

        int hits = UnityEngine.Physics.CapsuleCastNonAlloc(bottom, top, radius, direction,
            Hits, distance, ObstacleMask, UnityEngine.QueryTriggerInteraction.Ignore);
        float nearest = float.PositiveInfinity;
        // A full buffer is treated as blocked at distance zero.
        if (hits == Hits.Length)
            return 0f;

        for (int i = 0; i < hits; i++)
        {
            var hit = Hits[i];
            // Hits at distance zero are initial overlaps, and walkable surfaces are not obstacles;
            // both are ignored.
            if (IsSelf(hit.collider) || hit.distance <= 0f ||
                hit.normal.y >= WalkableNormalY || hit.distance >= nearest)
                continue;

            nearest = hit.distance;
        }

        // Positive infinity means the way is clear, so the callers' `<=` comparisons fail.
        return nearest;
    }

    // True when the body already overlaps a wall that pushes back against the
    // dash direction.
    private bool MovesIntoOverlap(UnityEngine.CapsuleCollider capsule, UnityEngine.Vector3 direction)
    {
        var transform = capsule.transform;
        var scale = transform.lossyScale;
        // Unlike ObstacleDistance, this query uses the world-scaled capsule that the physics
        // engine sees.
        float radius = capsule.radius *
            UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(scale.x), UnityEngine.Mathf.Abs(scale.z));
        float halfLength = UnityEngine.Mathf.Max(0f,
            capsule.height * UnityEngine.Mathf.Abs(scale.y) * 0.5f - radius);
        var center = transform.TransformPoint(capsule.center);
        var axis = transform.up * halfLength;

        int count = UnityEngine.Physics.OverlapCapsuleNonAlloc(center - axis, center + axis,
            radius, Overlaps, ObstacleMask, UnityEngine.QueryTriggerInteraction.Ignore);
        // A full buffer is treated as blocked.
        if (count == Overlaps.Length)
            return true;

        for (int i = 0; i < count; i++)
        {
            var other = Overlaps[i];
            if (IsSelf(other))
                continue;

            // The separation vector points where the capsule must move to escape. A wall behind
            // the player (separation along the dash) or a floor (steep upward separation) does not
            // block. A push against the dash deeper than the 0.02 m skin does block.
            if (UnityEngine.Physics.ComputePenetration(capsule, transform.position, transform.rotation,
                    other, other.transform.position, other.transform.rotation,
                    out var separation, out var depth) &&
                depth > GroundSkin && separation.y < WalkableNormalY &&
                UnityEngine.Vector3.Dot(separation, direction) < -0.05f)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null collider counts as self so that it is skipped. Colliders on the player's own body or
    /// children are also skipped.
    /// </summary>
    private bool IsSelf(UnityEngine.Collider collider) =>
        collider == null || collider.attachedRigidbody == Body(_player) ||
        collider.transform.IsChildOf(_player.transform);

    /// <summary>
    /// Returns localization tokens. For Locked, the text is built with the ability name and the
    /// required level rounded up.
    /// </summary>
    private static string Message(AbilityBlock block, float level)
    {
        if (block == AbilityBlock.Locked)
        {
            return global::Localization.instance.Localize("$vampirizm_ability_locked",
                global::Localization.instance.Localize("$vampirizm_action_dash"),
                UnityEngine.Mathf.CeilToInt(level).ToString());
        }

        return block switch
        {
            AbilityBlock.Cooldown => "$vampirizm_dash_cooldown",
            AbilityBlock.NoBlood => "$vampirizm_ability_no_blood",
            AbilityBlock.NoRoom => "$vampirizm_dash_no_room",
            AbilityBlock.Busy => "$vampirizm_dash_busy",
            _ => null
        };
    }

    /// <summary>
    /// Extra distance checked beyond each move so the body stops short of walls.
    /// </summary>
    private const float Clearance = 0.2f;
    private const float StepHeight = 0.35f;
    private const float RadiusScale = 0.9f;

    /// <summary>
    /// Minimum traced distance for a dash to start.
    /// </summary>
    private const float MinDistance = 1f;
    private const float SpeedMultiplier = 2f;
    private const float GroundSampleSpacing = 0.25f;
    private const float GroundSkin = 0.02f;
    private const float MaxGroundSlope = 1.2f;
    /// <summary>
    /// Surface normals with y at or above this count as walkable ground, and those below count as
    /// walls.
    /// </summary>
    private const float WalkableNormalY = 0.64f;

    private static readonly int GroundMask = UnityEngine.LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle");
    /// <summary>
    /// The ground layers plus character layers, so other creatures also block the path.
    /// </summary>
    private static readonly int ObstacleMask = UnityEngine.LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "blocker", "vehicle",
        "character", "character_net", "character_noenv");
    /// <summary>
    /// Shared by every instance. Each query reads its results before the next query overwrites
    /// them.
    /// </summary>
    private static readonly UnityEngine.RaycastHit[] Hits = new UnityEngine.RaycastHit[32];
    private static readonly UnityEngine.Collider[] Overlaps = new UnityEngine.Collider[32];

    /// <summary>
    /// Gives direct access to Character's m_body rigidbody field.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<Character, UnityEngine.Rigidbody> Body =
        HarmonyLib.AccessTools.FieldRefAccess<Character, UnityEngine.Rigidbody>("m_body");

    /// <summary>
    /// A delegate bound to Player's SetCrouch method, used to clear crouching at the start of a
    /// dash.
    /// </summary>
    private static readonly System.Action<Player, bool> SetCrouch =
        HarmonyLib.AccessTools.MethodDelegate<System.Action<Player, bool>>(
            HarmonyLib.AccessTools.Method(typeof(Player), "SetCrouch"));
}
