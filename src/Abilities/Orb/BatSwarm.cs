/*
 * Drives a group of spawned bat characters in one of two modes. In shield mode the bats circle the
 * caster and dive at nearby threats. In attack mode they orbit a chosen target and bite it on a
 * staggered schedule, then either fly back to the caster with blood or scatter. StartShield and
 * StartAttack spawn or reuse bats and lay them out, and Update must run every frame to prune dead
 * bats, check the caster and time limits, retarget, and advance each bat's state through Tick.
 * Mode, target, target point, end time, the ending flag and the blood total are shared by all bats
 * and reset by Finish or Clear.
 */
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Abilities.Orb
{
    internal sealed class BatSwarm
    {
        /// <summary>
        /// A launching bat flies straight along its launch heading at LaunchSpeed for LaunchTime
        /// seconds before it picks its next state.
        /// </summary>
        private const float LaunchTime = 0.45f;
        private const float LaunchSpeed = 10f;
        /// <summary>
        /// A leaving bat is despawned after LeaveTime seconds. A returning bat is despawned after
        /// ReturnTimeout seconds even if it never reaches the caster, and then it brings no blood.
        /// </summary>
        private const float LeaveTime = 4f;
        private const float ReturnTimeout = 12f;
        private const float ReturnReach = 1.3f;
        /// <summary>
        /// After DiveTimeout seconds a dive counts as tired. A tired dive still bites within bite
        /// range plus DiveGiveUpReach; otherwise it gives up.
        /// </summary>
        private const float DiveTimeout = 2f;
        private const float DiveGiveUpReach = 2f;
        /// <summary>
        /// Bite range is BiteReach plus the target's radius, so a target of radius 0.5 is bitten
        /// from 1.4 m, or from 3.4 m once the dive is tired.
        /// </summary>
        private const float BiteReach = 0.9f;
        /// <summary>
        /// The shield circle radius is jittered by up to ±0.15 m per bat in LayoutShield.
        /// </summary>
        private const float ShieldRadius = 1.8f;
        /// <summary>
        /// Guarding bats look for threats within GuardRange of the caster's centre and check again
        /// after GuardRetry seconds when none is found.
        /// </summary>
        private const float GuardRange = 8f;
        private const float GuardRetry = 0.5f;
        /// <summary>
        /// When the attack target is lost, a new one is searched within this radius of the last
        /// target point.
        /// </summary>
        private const float RetargetRange = 10f;
        /// <summary>
        /// A bat that has just taken a hit for the shield cannot take another until this many
        /// seconds have passed.
        /// </summary>
        private const float AbsorbCooldown = 0.5f;
        /// <summary>
        /// Steering asks for a velocity proportional to the distance left to the goal: 2 m away
        /// gives 6 m/s before the fly-fast clamp.
        /// </summary>
        private const float SteerGain = 3f;

        private readonly Player _player;
        private readonly VampireController _controller;
        private readonly List<SwarmBat> _bats = new List<SwarmBat>();

        private Character _target;
        /// <summary>
        /// Decides how the attack ends: bats fly home with blood only if the target could be fed
        /// from.
        /// </summary>
        private bool _targetDonor;
        /// <summary>
        /// The centre the attack bats orbit. It follows a valid target, keeps the last known
        /// position after the target is lost, and is the cast origin when there was no target.
        /// </summary>
        private Vector3 _targetPoint;
        private float _endsAt;
        /// <summary>
        /// Once set, the attack neither retargets nor keeps its bats attacking. Bats still in
        /// Launch then leave instead of seeking.
        /// </summary>
        private bool _ending;
        /// <summary>
        /// Summed as returning bats arrive and reported by Finish when the swarm empties.
        /// </summary>
        private float _bloodGained;

        internal BatSwarm(Player player, VampireController controller)
        {
            _player = player;
            _controller = controller;
        }

        internal SwarmMode Mode { get; private set; }

        /// <summary>
        /// Zero when idle. In shield mode this counts down the shield duration; in attack mode it
        /// counts down the swarm duration.
        /// </summary>
        internal float Remaining => Mode == SwarmMode.None ? 0f : Mathf.Max(0f, _endsAt - Time.time);

        /// <summary>
        /// Recasting while a shield is up refreshes its end time and only tops up the bat count. If
        /// 6 bats are wanted and 4 are active, 2 spawn. LayoutShield then re-spaces every active
        /// bat, old and new.
        /// </summary>
        internal void StartShield(int quality, Vector3 origin, Vector3 aim)
        {
            VampireConfig config = Plugin.Instance.Settings;
            bool reuse = Mode == SwarmMode.Shield;
            Mode = SwarmMode.Shield;
            _endsAt = Time.time + OrbRules.ShieldDuration(quality, config.OrbShieldDuration.Value, config.OrbShieldPerLevel.Value);

            int wanted = OrbRules.BatCount(quality, config.OrbBaseBats.Value, config.OrbBatsPerLevel.Value);
            // When enough bats are already active, this is zero or negative and the loop spawns
            // nothing.
            int missing = wanted - ActiveCount();
            for (int i = 0; i < missing; i++)
            {
                Launch(Spawn(origin), aim);
            }

            LayoutShield();
            _player.Message(MessageHud.MessageType.TopLeft, reuse ? "$vampirizm_orb_shield_refresh" : "$vampirizm_orb_shield_on");
        }

        internal void StartAttack(int quality, Vector3 origin, Vector3 aim, Character target)
        {
            VampireConfig config = Plugin.Instance.Settings;
            bool converted = OrbRules.ConvertsShield(Mode, newBats: false);

            // Converting the shield reuses its bats; casting on a running attack rolls a fresh wave.
            if (!converted)
            {
                int wanted = OrbRules.BatCount(quality, config.OrbBaseBats.Value, config.OrbBatsPerLevel.Value);
                for (int i = 0; i < wanted; i++)
                {
                    Launch(Spawn(origin), aim);
                }
            }

            Mode = SwarmMode.Attack;
            _target = target;
            // Checked once here; EndAttack uses it to choose between a return with blood and a
            // scatter.
            _targetDonor = target != null && DonorRegistry.CanFeed(target);
            _targetPoint = target != null ? target.GetCenterPoint() : origin;
            _endsAt = Time.time + config.OrbSwarmDuration.Value;
            // Without a target the attack begins already ending. UpdateTarget never runs, and the
            // loop below sends every bat off along a scattered aim.
            _ending = target == null;
            _bloodGained = 0f;

            // The layout covers converted shield bats as well as fresh ones. Phases are spread
            // evenly, so 4 bats get 0, π/2, π and 3π/2. Spin alternates direction, and the first
            // dive waits at least 1.5 s plus a delay that depends on the bat's index.
            List<SwarmBat> active = Active();
            float interval = config.OrbBiteInterval.Value;
            for (int i = 0; i < active.Count; i++)
            {
                SwarmBat bat = active[i];
                bat.Index = i;
                bat.Phase = 2f * Mathf.PI * i / active.Count;
                bat.Radius = Random.Range(2f, 3f);
                bat.Height = Random.Range(-0.2f, 0.9f);
                bat.Spin = ((i % 2) == 0 ? 1f : -1f) * Random.Range(1.1f, 1.7f);
                bat.NextDive = Time.time + 1.5f + OrbRules.FirstDiveDelay(i, active.Count, interval);

                if (target == null)
                {
                    Leave(bat, Scatter(aim));
                }
                else if (converted)
                {
                    bat.SetState(BatState.Seek);
                }
            }

            if (converted)
            {
                _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_orb_shield_attack");
            }

            if (target == null)
            {
                _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_orb_miss");
            }
        }

        internal void Update()
        {
            // An empty list still finishes a running mode, so a cast whose spawns all failed ends
            // on the next frame.
            if (_bats.Count == 0)
            {
                if (Mode != SwarmMode.None)
                {
                    Finish();
                }
                return;
            }

            _bats.RemoveAll(bat => bat == null || !bat.Alive);

            // If the caster stops being a valid vampire, dies or teleports, every bat leaves
            // whatever the mode.
            if (!CasterValid())
            {
                LeaveAll();
            }
            else if (Mode == SwarmMode.Shield && Time.time >= _endsAt)
            {
                LeaveAll();
                _player.Message(MessageHud.MessageType.TopLeft, "$vampirizm_orb_shield_ended");
            }
            else if (Mode == SwarmMode.Attack && !_ending)
            {
                UpdateTarget();
            }

            // Iterating backwards lets RemoveAt drop finished bats without skipping the next one.
            for (int i = _bats.Count - 1; i >= 0; i--)
            {
                SwarmBat bat = _bats[i];
                bat.Claim();
                if (!Tick(bat))
                {
                    _bats.RemoveAt(i);
                }
            }

            // Finish runs on the frame the last bat leaves the list, which is when the blood total
            // is reported.
            if (_bats.Count == 0)
            {
                Finish();
            }
        }

        // A projectile enters the field through the nearest bat.
        internal SwarmBat TakeHit()
        {
            if (Mode != SwarmMode.Shield)
            {
                return null;
            }

            Vector3 center = _player.GetCenterPoint();
            SwarmBat best = null;
            float bestDistance = float.MaxValue;
            foreach (SwarmBat bat in _bats)
            {
                if (bat == null || !bat.Alive || bat.Leaving || bat.AbsorbReadyAt > Time.time)
                {
                    continue;
                }

                float distance = (bat.Position - center).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = bat;
                    bestDistance = distance;
                }
            }

            if (best != null)
            {
                best.AbsorbReadyAt = Time.time + AbsorbCooldown;
            }

            return best;
        }

        /// <summary>
        /// Every non-leaving bat flies outward from the caster with horizontal scatter. A shield
        /// drops to None at once, but an attack keeps its mode and is only marked ending, so
        /// returning bats can still bring blood before Finish.
        /// </summary>
        internal void LeaveAll()
        {
            foreach (SwarmBat bat in _bats)
            {
                if (bat == null || bat.Leaving)
                {
                    continue;
                }

                Vector3 away = bat.Position - _player.GetCenterPoint();
                away.y = 0f;
                // A squared length of 0.01 is 0.1 m.
                Leave(bat, Scatter(away.sqrMagnitude > 0.01f ? away.normalized : _player.transform.forward));
            }

            if (Mode == SwarmMode.Shield)
            {
                Mode = SwarmMode.None;
            }
            _ending = true;
        }

        /// <summary>
        /// Despawns every bat at once with returnHome false and resets all shared state. Unlike
        /// Finish, it shows no blood message.
        /// </summary>
        internal void Clear()
        {
            foreach (SwarmBat bat in _bats)
            {
                if (bat != null)
                {
                    bat.Despawn(returnHome: false);
                }
            }
            _bats.Clear();
            Mode = SwarmMode.None;
            _target = null;
            _ending = false;
            _bloodGained = 0f;
        }

        // Returns false once the bat should leave the list: despawned, or already home
        // and handed back to the pool.
        private bool Tick(SwarmBat bat)
        {
            VampireConfig config = Plugin.Instance.Settings;
            float now = Time.time;

            // Circle and Seek/Orbit are the resting states of shield and attack. Dive interrupts
            // either one, and Return and Leave lead to despawn.
            switch (bat.State)
            {
                case BatState.Launch:
                    bat.Steer(bat.Heading * LaunchSpeed);
                    if (bat.StateTime >= LaunchTime)
                    {
                        // The mode at the moment the launch ends decides the next state. If the
                        // swarm was dismissed or the attack already ended during the launch, the
                        // bat leaves along its launch heading.
                        if (Mode == SwarmMode.Shield)
                        {
                            bat.SetState(BatState.Circle);
                        }
                        else if (Mode == SwarmMode.Attack && !_ending)
                        {
                            bat.SetState(BatState.Seek);
                        }
                        else
                        {
                            Leave(bat, bat.Heading);
                        }
                    }
                    return true;

                case BatState.Circle:
                    Vector3 center = _player.GetCenterPoint();
                    // The guard spot moves along a horizontal circle around the caster at the
                    // bat's spin rate in radians per second, offset vertically by the bat's
                    // height.
                    float circleAngle = bat.Phase + bat.Spin * now;
                    Vector3 guardSpot = center + new Vector3(Mathf.Cos(circleAngle), 0f, Mathf.Sin(circleAngle)) * bat.Radius + Vector3.up * bat.Height;
                    SteerTo(bat, guardSpot);

                    if (now >= bat.NextDive)
                    {
                        // Only when the dive time arrives is a threat looked up. Without one, the
                        // check is retried every GuardRetry seconds rather than every frame.
                        Character threat = OrbTargeting.Nearest(_player, center, GuardRange, true);
                        if (threat != null)
                        {
                            bat.DiveTarget = threat;
                            bat.SetState(BatState.Dive);
                        }
                        else
                        {
                            bat.NextDive = now + GuardRetry;
                        }
                    }
                    return true;

                case BatState.Seek:
                    SteerTo(bat, OrbitPoint(bat, now));
                    // Switching to Orbit once within the bat's radius plus 1.5 m of the target
                    // point is what lets the dive timer start to count.
                    if ((bat.Position - _targetPoint).magnitude <= bat.Radius + 1.5f)
                    {
                        bat.SetState(BatState.Orbit);
                    }
                    return true;

                case BatState.Orbit:
                    SteerTo(bat, OrbitPoint(bat, now));
                    // After EndAttack clears the target, orbiting bats stop diving. Their state is
                    // changed to Return or Leave at the same time.
                    if (now >= bat.NextDive && _target != null)
                    {
                        bat.DiveTarget = _target;
                        bat.SetState(BatState.Dive);
                    }
                    return true;

                case BatState.Dive:
                    Dive(bat, config.OrbBiteInterval.Value);
                    return true;

                case BatState.Return:
                    Vector3 player = _player.GetCenterPoint();
                    SteerTo(bat, player);
                    if ((bat.Position - player).magnitude <= ReturnReach)
                    {
                        // Each bat that reaches the caster adds the blood of one bat, and the
                        // total added by the controller is kept for the Finish message.
                        _bloodGained += _controller.AddBlood(OrbRules.ReturnBlood(1, config.OrbBloodPerBat.Value));
                        bat.Despawn(returnHome: true);
                        return false;
                    }
                    if (bat.StateTime >= ReturnTimeout)
                    {
                        bat.Despawn(returnHome: true);
                        return false;
                    }
                    return true;

                default:
                    // A leaving bat climbs along its heading with an extra 0.6 upward component at
                    // full fly-fast speed until LeaveTime runs out.
                    bat.Steer((bat.Heading + Vector3.up * 0.6f).normalized * bat.Character.m_flyFastSpeed);
                    if (bat.StateTime >= LeaveTime)
                    {
                        bat.Despawn(returnHome: true);
                        return false;
                    }
                    return true;
            }
        }

        private void Dive(SwarmBat bat, float interval)
        {
            Character target = bat.DiveTarget;
            // A dive whose target has died or become invalid ends at once, and the next dive comes
            // after half the bite interval.
            if (target == null || !OrbTargeting.IsValid(_player, target))
            {
                EndDive(bat, Time.time + interval * 0.5f);
                return;
            }

            Vector3 delta = target.GetCenterPoint() - bat.Position;
            float distance = delta.magnitude;
            bat.Steer(delta.normalized * bat.Character.m_flyFastSpeed);

            float biteRange = BiteReach + target.GetRadius();
            bool tired = bat.StateTime >= DiveTimeout;
            // A bite resets the next dive to a full interval. A tired dive that is still out of
            // reach gives up with only a half interval, so the bat tries again sooner.
            if (distance <= biteRange || (tired && distance <= biteRange + DiveGiveUpReach))
            {
                Bite(bat, target);
                EndDive(bat, Time.time + interval);
            }
            else if (tired)
            {
                EndDive(bat, Time.time + interval * 0.5f);
            }
        }

        /// <summary>
        /// Drops the dive target and returns the bat to the resting state of the current mode:
        /// Circle for a shield, Orbit otherwise.
        /// </summary>
        private void EndDive(SwarmBat bat, float nextDive)
        {
            bat.NextDive = nextDive;
            bat.DiveTarget = null;
            bat.SetState(Mode == SwarmMode.Shield ? BatState.Circle : BatState.Orbit);
        }

        private void Bite(SwarmBat bat, Character target)
        {
            VampireConfig config = Plugin.Instance.Settings;
            Vector3 point = target.GetCenterPoint();
            Vector3 dir = point - bat.Position;
            // If the bat sits almost exactly on the target's centre, the direction falls back to
            // the bat's forward to avoid normalising a near-zero vector.
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : bat.transform.forward;

            HitData hit = new HitData();
            // Pierce damage is the configured bat damage scaled by a multiplier taken from the
            // caster's BloodMagic level. The bat character is set as attacker, and every bite also
            // raises the caster's skill.
            hit.m_damage.m_pierce = config.OrbBatDamage.Value *
                Combat.VampireDamageRules.OrbMultiplier(_player.GetSkillLevel(global::Skills.SkillType.BloodMagic));
            hit.m_point = point;
            hit.m_dir = dir;
            hit.m_skill = global::Skills.SkillType.BloodMagic;
            hit.m_hitType = target is Player ? HitData.HitType.EnemyHit : HitData.HitType.PlayerHit;
            hit.SetAttacker(bat.Character);
            target.Damage(hit);
            _player.RaiseSkill(global::Skills.SkillType.BloodMagic, config.OrbSkillPerBite.Value);

            BloodSplashEffect.Play(point, Quaternion.LookRotation(-dir));
            EffectSpawner.SpawnRandom(config.BatNoiseSounds.Value, point, true);
        }

        private void UpdateTarget()
        {
            // While the target stays valid, the orbit centre follows it. Otherwise the nearest
            // candidate within RetargetRange of the last point takes over, and the donor check is
            // redone for it.
            if (_target != null && OrbTargeting.IsValid(_player, _target))
            {
                _targetPoint = _target.GetCenterPoint();
            }
            else
            {
                Character next = OrbTargeting.Nearest(_player, _targetPoint, RetargetRange, false);
                if (next == null)
                {
                    EndAttack();
                    return;
                }

                _target = next;
                _targetDonor = DonorRegistry.CanFeed(next);
                _targetPoint = next.GetCenterPoint();
            }

            // The time limit is checked after retargeting, so an attack that has run out still
            // ends even while its target is valid.
            if (Time.time >= _endsAt)
            {
                EndAttack();
            }
        }

        /// <summary>
        /// Marks the attack ending and drops the target. Bats attacking a feedable target fly back
        /// to the caster, and all others scatter away from the target point.
        /// </summary>
        private void EndAttack()
        {
            _ending = true;
            _target = null;

            foreach (SwarmBat bat in _bats)
            {
                if (bat == null || bat.Leaving)
                {
                    continue;
                }

                if (_targetDonor)
                {
                    bat.SetState(BatState.Return);
                }
                else
                {
                    Leave(bat, Scatter(bat.Position - _targetPoint));
                }
            }
        }

        private void Finish()
        {
            if (_bloodGained > 0f)
            {
                // The blood total is rounded to a whole number for the message, and no message is
                // shown when nothing was gained.
                _player.Message(MessageHud.MessageType.TopLeft, global::Localization.instance.Localize("$vampirizm_blood_gained", Mathf.RoundToInt(_bloodGained).ToString()));
            }

            Mode = SwarmMode.None;
            _target = null;
            _ending = false;
            _bloodGained = 0f;
        }

        private bool CasterValid()
        {
            return _player != null && _controller.IsActiveVampire && !_player.IsDead() && !_player.IsTeleporting();
        }

        private SwarmBat Spawn(Vector3 origin)
        {
            // Returns null when no prefab is available, and Launch skips a null bat, so a failed
            // spawn just means one bat fewer.
            GameObject prefab = SwarmBatPrefab.Get(Plugin.Instance.Settings.OrbBatHealth.Value);
            if (prefab == null)
            {
                return null;
            }

            // Each bat starts within 0.25 m of the origin, facing the caster's forward, so that a
            // volley does not stack on one point.
            GameObject go = Object.Instantiate(prefab, origin + Random.insideUnitSphere * 0.25f, Quaternion.LookRotation(_player.transform.forward));
            SwarmBat bat = go.GetComponent<SwarmBat>();
            if (bat == null)
            {
                Object.Destroy(go);
                return null;
            }

            // Only instances that have a SwarmBat component are tracked. Any other instance is
            // destroyed above.
            _bats.Add(bat);
            return bat;
        }

        private static void Launch(SwarmBat bat, Vector3 aim)
        {
            if (bat == null)
            {
                return;
            }

            // The aim is turned by a random pitch of -25° to 10° and a yaw of ±60°, then lifted by
            // 0.25 upward, which fans the volley out.
            bat.Heading = (Quaternion.Euler(Random.Range(-25f, 10f), Random.Range(-60f, 60f), 0f) * aim.normalized + Vector3.up * 0.25f).normalized;
            bat.SetState(BatState.Launch);
        }

        private static void Leave(SwarmBat bat, Vector3 heading)
        {
            // A zero heading falls back to straight up so that the leave flight always has a
            // direction.
            bat.Heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : Vector3.up;
            bat.DiveTarget = null;
            bat.SetState(BatState.Leave);
        }

        /// <summary>
        /// Turns a direction by a random pitch of -20° to 5° and a yaw of ±35°. A zero direction
        /// falls back to world forward.
        /// </summary>
        private static Vector3 Scatter(Vector3 direction)
        {
            Vector3 flat = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            return (Quaternion.Euler(Random.Range(-20f, 5f), Random.Range(-35f, 35f), 0f) * flat).normalized;
        }

        private void LayoutShield()
        {
            List<SwarmBat> active = Active();
            float interval = Plugin.Instance.Settings.OrbBiteInterval.Value;
            for (int i = 0; i < active.Count; i++)
            {
                SwarmBat bat = active[i];
                bat.Index = i;
                bat.Phase = 2f * Mathf.PI * i / active.Count;
                bat.Radius = ShieldRadius + Random.Range(-0.15f, 0.15f);
                // Heights cycle over three levels: i%3 of 0, 1 and 2 gives -0.25, 0.2 and 0.65 m.
                bat.Height = (i % 3 - 1) * 0.45f + 0.2f;
                bat.Spin = ((i % 2) == 0 ? 1f : -1f) * 1.8f;
                // Every relayout resets the dive timers, so the first guard dive comes at least 1
                // s after the cast.
                bat.NextDive = Time.time + 1f + OrbRules.FirstDiveDelay(i, active.Count, interval);
                bat.DiveTarget = null;

                // Bats still launching keep Launch; Tick moves them into Circle when the launch
                // ends.
                if (bat.State != BatState.Launch)
                {
                    bat.SetState(BatState.Circle);
                }
            }
        }

        private Vector3 OrbitPoint(SwarmBat bat, float now)
        {
            float angle = bat.Phase + bat.Spin * now;
            // The orbit height bobs by up to ±0.3 m at 2 rad/s, with the phase offset per bat.
            float bob = 0.3f * Mathf.Sin(now * 2f + bat.Phase);
            return _targetPoint + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * bat.Radius + Vector3.up * (bat.Height + bob);
        }

        private static void SteerTo(SwarmBat bat, Vector3 goal)
        {
            // The pull grows with distance but is clamped to the bat's fly-fast speed, so far
            // goals are reached at top speed and near ones are approached gently.
            Vector3 drive = Vector3.ClampMagnitude((goal - bat.Position) * SteerGain, bat.Character.m_flyFastSpeed);
            bat.Steer(drive);
        }

        /// <summary>
        /// Counts bats that are alive and not leaving, the same filter used by Active.
        /// </summary>
        private int ActiveCount()
        {
            int count = 0;
            foreach (SwarmBat bat in _bats)
            {
                if (bat != null && bat.Alive && !bat.Leaving)
                {
                    count++;
                }
            }
            return count;
        }

        private List<SwarmBat> Active()
        {
            List<SwarmBat> active = new List<SwarmBat>();
            foreach (SwarmBat bat in _bats)
            {
                if (bat != null && bat.Alive && !bat.Leaving)
                {
                    active.Add(bat);
                }
            }
            return active;
        }
    }
}
