/*
 * Steers a hunted creature. On land it walks in steps toward a retreat goal stored in its ZDO,
 * then wanders around that goal; at sea it heads for a stored home point. Alongside this it keeps
 * a short combat window against its last attacker, reports ground tracks over the network, and
 * honours a virtual-travel flag. Routes come from the game's Pathfinding into a shared _path list.
 * A land route is kept only if points sampled about every 2 m along it pass
 * BloodHuntTerrain.FleeSurface. When a route ends or gets stuck, its destination goes into a
 * four-entry queue, so the next pick avoids that spot. CheckOwnership clears all local route and
 * combat state when ownership changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Vampirizm.Hunts
{
    internal sealed class BloodHuntMovement : MonoBehaviour
    {
        internal const string RetreatKey = "vampirizm_hunt_retreat_goal";
        internal const string ArrivedKey = "vampirizm_hunt_retreat_arrived";
        internal const string VirtualKey = "vampirizm_hunt_retreat_virtual";
        internal const string AlignGroundKey = "vampirizm_hunt_retreat_align_ground";
        /// <summary>
        /// An XZ distance to the retreat goal at or below this counts as arrival.
        /// </summary>
        internal const float ArrivalDistance = 3f;
        private const string AttackerKey = "vampirizm_hunt_attacker";
        private const float CombatSeconds = 9f;
        /// <summary>
        /// The current route. Following starts at index 1, and _corner is the next waypoint to
        /// reach.
        /// </summary>
        private readonly List<Vector3> _path = new List<Vector3>();
        /// <summary>
        /// The last four abandoned destinations; candidate points within 5 m of any of them are
        /// rejected.
        /// </summary>
        private readonly Queue<Vector3> _visited = new Queue<Vector3>();
        private int _corner;
        private Vector3 _destination;
        private Vector3 _trackPosition;
        /// <summary>
        /// _progressPosition and _progressAt act as a stall watchdog; see Move.
        /// </summary>
        private Vector3 _progressPosition;
        /// <summary>
        /// The earliest time Move may plan a new route; setting it to 0 forces planning on the next
        /// call.
        /// </summary>
        private float _nextRoute;
        private float _nextTrack;
        private float _progressAt;
        private float _combatUntil;
        private bool _hasTrackPosition;
        private bool _hadOwner;
        private bool _fighting;
        private bool _returningToSea;
        private bool _running;
        private ZDOID _lastAttacker;

        internal bool ReturningToSea => _returningToSea;

        internal void Retaliate(ZDO data, Player attacker)
        {
            _lastAttacker = attacker.GetZDOID();
            // Stores the attacker in the ZDO as well, so whichever peer owns the creature can
            // resume the fight.
            data.Set(AttackerKey, _lastAttacker);
            _combatUntil = Time.time + CombatSeconds;
            // Drops the current route so movement replans once the fight ends.
            _path.Clear();
        }

        internal bool Fight(ZDO data, out Player attacker)
        {
            var attackerId = data.GetZDOID(AttackerKey);
            // A different attacker in the ZDO, written here or by another owner, restarts the 9
            // second window locally.
            if (attackerId != _lastAttacker)
            {
                _lastAttacker = attackerId;
                _combatUntil = Time.time + CombatSeconds;
            }
            attacker = null;
            if (attackerId == ZDOID.None) return false;
            if (Time.time < _combatUntil)
            {
                var instance = ZNetScene.instance.FindInstance(attackerId);
                attacker = instance?.GetComponent<Player>();
                // Fighting continues only while the attacker exists, is alive, is not teleporting
                // and is within 40 m on XZ. In every other case the stored attacker is cleared
                // below.
                if (attacker != null && !attacker.IsDead() && !attacker.IsTeleporting() &&
                    Utils.DistanceXZ(transform.position, attacker.transform.position) < 40f)
                {
                    _fighting = true;
                    return true;
                }
            }
            data.Set(AttackerKey, ZDOID.None);
            _lastAttacker = ZDOID.None;
            return false;
        }

        internal bool EndFight()
        {
            // Returns true only once after a fight, clearing the route and forcing an immediate
            // replan.
            if (!_fighting) return false;
            _fighting = false;
            _path.Clear();
            _nextRoute = 0f;
            return true;
        }

        internal bool ReturnToSea(ZDO data)
        {
            var center = data.GetVec3("vampirizm_hunt_center", transform.position);
            var distance = Utils.DistanceXZ(transform.position, center);
            var wasReturning = _returningToSea;
            // Uses hysteresis: the creature starts returning beyond 85 m from the hunt center and
            // keeps returning until it is within 32 m. At 60 m it keeps whichever state it already
            // had.
            _returningToSea = _returningToSea ? distance > 32f : distance > 85f;
            // A change of mode invalidates the route, which pointed at the other kind of goal.
            if (_returningToSea != wasReturning)
            {
                _path.Clear();
                _nextRoute = 0f;
            }
            return _returningToSea;
        }

        internal void Move(BaseAI ai, ZDO data, bool sea)
        {
            var position = transform.position;
            if (_corner < _path.Count)
            {
                // Progress counts only after 1.5 m of movement. More than 4 s without that, or, on
                // land, a destination that no longer passes FleeSurface, marks the route as
                // blocked.
                if (Utils.DistanceXZ(position, _progressPosition) >= 1.5f)
                {
                    _progressPosition = position;
                    _progressAt = Time.time;
                }
                var blocked = Time.time - _progressAt > 4f ||
                    !sea && !BloodHuntTerrain.FleeSurface(_destination, out _);
                if (blocked)
                {
                    ForgetRoute(.35f);
                }
                else
                {
                    while (_corner < _path.Count && Utils.DistanceXZ(position, _path[_corner]) < 1.6f) _corner++;
                    if (_corner < _path.Count)
                    {
                        var direction = _path[_corner] - position;
                        direction.y = 0f;
                        // On land, probes a point up to 2 m ahead and steps only if that ground is
                        // allowed; otherwise the route is dropped.
                        if (sea || BloodHuntTerrain.FleeSurface(position + direction.normalized *
                            Mathf.Min(2f, direction.magnitude), out _))
                        {
                            ai.MoveTowards(direction, _running);
                            return;
                        }
                        ForgetRoute(.35f);
                    }
                    else
                    {
                        // A finished running route replans at once; a walking one pauses for a
                        // random 1.5 to 4 s, which reads as idling.
                        ForgetRoute(_running ? 0f : Random.Range(1.5f, 4f));
                    }
                }
            }
            // At sea the route is replanned toward home at most every 0.8 s. The creature also
            // runs straight toward home on this call.
            if (sea)
            {
                var home = data.GetVec3("vampirizm_hunt_home", position);
                if (Time.time >= _nextRoute)
                {
                    _nextRoute = Time.time + .8f;
                    if (FindPath(ai, home, true)) BeginRoute(home, true);
                }
                var move = home - position;
                move.y = 0f;
                ai.MoveTowards(move, true);
                return;
            }
            // On land with no route the creature stands still, and planning is limited to once
            // every 0.8 s.
            ai.StopMoving();
            if (Time.time < _nextRoute) return;
            _nextRoute = Time.time + .8f;
            if (!data.GetVec3(RetreatKey, out var retreat)) return;
            var remaining = Utils.DistanceXZ(position, retreat);
            // Until the arrival flag is set, it heads for the goal. Once set, the flag stays true
            // and the creature only wanders.
            if (!data.GetBool(ArrivedKey, false) && remaining > ArrivalDistance)
            {
                FindRetreatRoute(ai, position, retreat, remaining);
                return;
            }
            if (!data.GetBool(ArrivedKey, false)) data.Set(ArrivedKey, true);
            // Tries up to ten random points 6 to 19 m around the goal. Each must be at least 5 m
            // from the creature, not recently visited and reachable; the first valid point is
            // used.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                var angle = Random.Range(0f, Mathf.PI * 2f);
                var point = retreat + BloodHuntTerrain.Direction(angle) * Random.Range(6f, 19f);
                if (!BloodHuntTerrain.FleeSurface(point, out point) || Utils.DistanceXZ(point, position) < 5f ||
                    RecentlyVisited(point) || !FindPath(ai, point, false)) continue;
                BeginRoute(point, false);
                break;
            }
        }

        /// <summary>
        /// Tries step lengths of 28, 20, 12 and 4 m, each capped at the remaining distance. For
        /// each length it tries headings at offsets 0, -0.5, +0.5, -1 and +1 radians from the
        /// direct bearing, and keeps only points strictly closer to the goal. If none works, Move
        /// retries after 0.8 s.
        /// </summary>
        private void FindRetreatRoute(BaseAI ai, Vector3 position, Vector3 retreat, float remaining)
        {
            var toward = retreat - position;
            var center = Mathf.Atan2(toward.z, toward.x);
            for (var distance = 28f; distance >= 4f; distance -= 8f)
            {
                for (var attempt = 0; attempt < 5; attempt++)
                {
                    var spread = center + (attempt % 2 == 0 ? 1f : -1f) * ((attempt + 1) / 2) * .5f;
                    var point = position + BloodHuntTerrain.Direction(spread) * Mathf.Min(distance, remaining);
                    if (Utils.DistanceXZ(point, retreat) >= remaining || RecentlyVisited(point) ||
                        !BloodHuntTerrain.FleeSurface(point, out point) || !FindPath(ai, point, false)) continue;
                    BeginRoute(point, true);
                    return;
                }
            }
        }

        /// <summary>
        /// Fills _path and requires at least two points. On failure the list is cleared, so callers
        /// never follow a partial route.
        /// </summary>
        private bool FindPath(BaseAI ai, Vector3 point, bool sea)
        {
            if (Pathfinding.instance == null ||
                !Pathfinding.instance.GetPath(
                    transform.position, point, _path, ai.m_pathAgentType, true, true, false) ||
                _path.Count < 2)
            {
                _path.Clear();
                return false;
            }
            if (sea) return true;
            // Every covered point between waypoints must also stay over land.
            var previous = transform.position;
            foreach (var waypoint in _path)
            {
                // Splits each segment into steps of at most 2 m. A 7 m segment gives ceil(3.5) = 4
                // samples, about 1.75 m apart.
                var steps = Mathf.Max(1, Mathf.CeilToInt(Utils.DistanceXZ(previous, waypoint) / 2f));
                for (var step = 1; step <= steps; step++)
                {
                    if (!BloodHuntTerrain.FleeSurface(Vector3.Lerp(previous, waypoint, step / (float)steps),
                        out _))
                    {
                        _path.Clear();
                        return false;
                    }
                }
                previous = waypoint;
            }
            return true;
        }

        private bool RecentlyVisited(Vector3 point)
        {
            foreach (var visited in _visited)
                if (Utils.DistanceXZ(visited, point) < 5f) return true;
            return false;
        }

        private void BeginRoute(Vector3 point, bool run)
        {
            _destination = point;
            _running = run;
            // Following starts at the second waypoint, and the stall watchdog is reset for the new
            // route.
            _corner = 1;
            _progressPosition = transform.position;
            _progressAt = Time.time;
        }

        private void ForgetRoute(float delay)
        {
            _path.Clear();
            // Records the abandoned destination; the queue holds at most four entries, dropping
            // the oldest.
            _visited.Enqueue(_destination);
            if (_visited.Count > 4) _visited.Dequeue();
            _nextRoute = Time.time + delay;
        }

        internal void LeaveTrack(Character character, ZDO data)
        {
            // Runs at most every 0.25 s. The first call only records a starting point, and after
            // that the creature must move at least 3 m.
            if (Time.time < _nextTrack) return;
            _nextTrack = Time.time + .25f;
            var position = transform.position;
            if (!_hasTrackPosition)
            {
                _trackPosition = position;
                _hasTrackPosition = true;
                return;
            }
            if (Utils.DistanceXZ(position, _trackPosition) < 3f) return;
            // A track is reported only when the creature is not swimming, ground is found with
            // negative depth, and the creature is within 2 m of the ground height. Skipped
            // positions do not reset the 3 m reference point.
            if (!character.IsSwimming() && BloodHuntTerrain.Ground(position, out var surface, out var depth) &&
                depth < 0f && Mathf.Abs(position.y - surface.y) < 2f)
            {
                _trackPosition = position;
                BloodHuntNetwork.Track(data, surface);
            }
        }

        internal void CheckOwnership(bool owner)
        {
            // Acts only when ownership flips, clearing route, visited points, track and combat
            // state that belonged to the previous owner.
            if (_hadOwner == owner) return;
            _hadOwner = owner;
            _path.Clear();
            _visited.Clear();
            _hasTrackPosition = false;
            _fighting = false;
            _returningToSea = false;
            _lastAttacker = ZDOID.None;
        }

        internal bool UpdateVirtualTravel(BaseAI ai, ZDO data)
        {
            // While the virtual flag is set, the creature stands still and route and track state
            // are cleared. Returning true tells the caller to skip normal movement.
            if (data.GetBool(VirtualKey, false))
            {
                _path.Clear();
                _nextRoute = 0f;
                _hasTrackPosition = false;
                ai.StopMoving();
                return true;
            }
            if (data.GetBool(AlignGroundKey, false) &&
                BloodHuntTerrain.Ground(data.GetPosition(),
                    out var surface, out _))
            {
                // A one-time snap to the ground surface plus 0.35 m. The rigidbody, transform and
                // ZDO are updated together, then the flag is cleared so the snap does not repeat.
                var position = surface + Vector3.up * .35f;
                var body = GetComponent<Rigidbody>();
                if (body != null) body.position = position;
                transform.position = position;
                data.SetPosition(position);
                data.Set(AlignGroundKey, false);
            }
            return false;
        }
    }
}
