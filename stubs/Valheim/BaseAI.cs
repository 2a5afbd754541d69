// Stand-in for Valheim's creature minds: BaseAI (senses, movement, alert), MonsterAI (hunts and attacks) and AnimalAI (flees).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public float m_regenPerSecond = 0.02f;
    public float m_randomMoveRange = 6f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public EffectList m_alertedEffects = new EffectList();

    protected ZNetView m_nview;
    protected Character m_character;
    protected Vector3 m_spawnPoint;
    protected bool m_alerted;
    protected float m_timeSinceHurt = 99999f;
    protected float m_regenTimer;
    protected float m_randomMoveTimer;
    protected Vector3 m_randomMoveTarget;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = m_spawnPoint;
        if (m_nview != null && m_nview.IsValid()) m_alerted = m_nview.GetZDO().GetBool("alert", false);
    }

    private void FixedUpdate()
    {
        if (m_character == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>The mind's tick for the owner: regeneration and the time since the last hit. False when it does not run.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return false;
        m_timeSinceHurt += dt;
        UpdateRegeneration(dt);
        return true;
    }

    /// <summary>Heals a share of maximum health every second while the creature has not been hurt for a while.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        m_regenTimer += dt;
        if (m_regenTimer < 1f) return;
        m_regenTimer = 0f;
        if (m_timeSinceHurt > 10f && m_character.GetHealth() < m_character.GetMaxHealth())
            m_character.Heal(m_character.GetMaxHealth() * m_regenPerSecond, false);
    }

    /// <summary>Called by the character when it takes a hit.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    // ---- senses ----

    /// <summary>The nearest enemy that the creature can sense.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead() || other.m_aiSkipTarget || !IsEnemy(other)) continue;
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance >= bestDistance || !CanSenseTarget(other)) continue;
            best = other;
            bestDistance = distance;
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target) => CanHearTarget(target) || CanSeeTarget(target);

    /// <summary>Within view range and angle, with nothing solid in between.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSeeTarget(Character target)
    {
        if (target == null) return false;
        Vector3 eye = m_character.GetEyePoint();
        Vector3 toTarget = target.GetCenterPoint() - eye;
        if (toTarget.magnitude > m_viewRange) return false;
        if (Vector3.Angle(transform.forward, toTarget) > m_viewAngle / 2f && !m_alerted) return false;
        return !Character.Obstructed(eye, target.GetCenterPoint());
    }

    /// <summary>Close enough to the noise the target makes (or within the creature's hearing range).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHearTarget(Character target)
    {
        if (target == null) return false;
        float distance = Vector3.Distance(target.transform.position, transform.position);
        if (distance <= Mathf.Min(m_hearRange, 2f)) return true;
        return target is Player player && distance <= Mathf.Min(m_hearRange, player.GetNoiseRange());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Character GetTargetCreature() => null;

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);

    /// <summary>Players and tamed creatures are on one side, monsters on the other; animals fight nobody.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aPlayers = a.m_faction == Character.Faction.Players || a.IsTamed();
        bool bPlayers = b.m_faction == Character.Faction.Players || b.IsTamed();
        if (aPlayers && bPlayers) return a.IsPlayer() && b.IsPlayer() && ((Player)a).IsPVPEnabled() && ((Player)b).IsPVPEnabled();
        if (aPlayers != bPlayers)
        {
            Character other = aPlayers ? b : a;
            return other.m_faction != Character.Faction.AnimalsVeg || aPlayers && a.IsPlayer() || bPlayers && b.IsPlayer();
        }
        return false;
    }

    // ---- alert ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAlerted(bool alert)
    {
        if (m_alerted == alert) return;
        m_alerted = alert;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("alert", alert);
        if (alert) m_alertedEffects?.Create(transform.position, Quaternion.identity, transform);
    }

    public bool IsAlerted() => m_alerted;

    // ---- movement ----

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = m_character.IsFlying() || m_character.IsSwimming() ? dir.y : 0f;
        dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.zero;
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (dir != Vector3.zero) m_character.SetLookDir(dir);
    }

    /// <summary>Walks toward a point; true once within the distance.</summary>
    public bool MoveTo(Vector3 point, float dist, bool run)
    {
        // The creature walks straight toward the point with no path search, so walls and cliffs
        // are not avoided; Valheim's BaseAI follows paths from its pathfinding by m_pathAgentType,
        // which this stub never reads.
        Vector3 delta = point - transform.position;
        if (!m_character.IsFlying()) delta.y = 0f;
        if (delta.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(delta, run);
        return false;
    }

    public void StopMoving() => m_character?.SetMoveDir(Vector3.zero);

    protected void LookAt(Vector3 point) => m_character.SetLookDir(point - transform.position);

    /// <summary>Wanders to random points around where it spawned.</summary>
    protected void RandomMovement(float dt)
    {
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = Random.Range(4f, 8f);
            Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = m_spawnPoint + new Vector3(offset.x, 0f, offset.y);
        }
        MoveTo(m_randomMoveTarget, 0.5f, false);
    }

    /// <summary>Runs away from the nearest player and leaves the world once far from everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveAwayAndDespawn(float dt, bool run)
    {
        Player closest = null;
        float distance = float.MaxValue;
        foreach (Player player in Player.GetAllPlayers())
        {
            float d = Vector3.Distance(player.transform.position, transform.position);
            if (d < distance) { distance = d; closest = player; }
        }
        if (closest == null || distance > 80f)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
            return true;
        }
        MoveTowards(transform.position - closest.transform.position, run);
        return false;
    }
}

public partial class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public float m_fallAsleepDistance;
    public bool m_enableHuntPlayer;

    protected Character m_targetCreature;
    protected StaticTarget m_targetStatic;
    protected Vector3 m_lastKnownTargetPos;
    protected float m_timeSinceSensedTarget;
    protected float m_updateTargetTimer;
    protected float m_sleepTimer;
    protected bool m_sleeping;
    protected bool m_despawnInDay;
    protected bool m_eventCreature;

    protected override void Awake()
    {
        base.Awake();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_sleeping = m_nview.GetZDO().GetBool("sleeping", false);
        m_despawnInDay = m_nview.GetZDO().GetBool("DespawnInDay", m_despawnInDay);
        m_eventCreature = m_nview.GetZDO().GetBool("EventCreature", m_eventCreature);
    }

    /// <summary>Sleep, find and keep a target, then chase and attack it, or wander.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        // Only sleep, daytime despawn, targeting, chasing and attacking are done here; Valheim's
        // MonsterAI also circles and flees from targets, follows when tamed, eats items and
        // attacks player structures, and m_attackPlayerObjects is never read in this stub.
        if (!base.UpdateAI(dt)) return false;
        if (m_sleeping)
        {
            UpdateSleep(dt);
            return true;
        }
        if (DespawnInDay() && EnvMan.IsDay() && (m_targetCreature == null || !HuntPlayer()))
        {
            MoveAwayAndDespawn(dt, true);
            return true;
        }
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 1f;
            Character enemy = FindEnemy();
            if (enemy != null) SetTarget(enemy);
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature))) m_targetCreature = null;
        if (m_targetCreature == null)
        {
            m_timeSinceSensedTarget = 0f;
            if (m_targetStatic != null)
            {
                MoveTo(m_targetStatic.GetCenter(), 1.5f, true);
                return true;
            }
            RandomMovement(dt);
            UpdateFallAsleep(dt);
            return true;
        }
        SetAlerted(true);
        if (CanSenseTarget(m_targetCreature))
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_timeSinceSensedTarget = 0f;
        }
        else
        {
            m_timeSinceSensedTarget += dt;
            if (m_timeSinceSensedTarget > 30f && !HuntPlayer())
            {
                m_targetCreature = null;
                return true;
            }
        }
        if (m_character is Humanoid humanoid) UpdateAttack(humanoid, dt);
        else MoveTo(m_lastKnownTargetPos, 1.5f, true);
        return true;
    }

    private void UpdateAttack(Humanoid humanoid, float dt)
    {
        humanoid.EquipBestWeapon(m_targetCreature, m_targetStatic, null, null);
        ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position) - m_targetCreature.GetRadius();
        if (distance > range)
        {
            MoveTo(m_lastKnownTargetPos, range * 0.8f, true);
            return;
        }
        StopMoving();
        LookAt(m_targetCreature.transform.position);
        if (weapon != null && !humanoid.InAttack() && Time.time - weapon.m_lastAttackTime >= weapon.m_shared.m_aiAttackInterval)
            humanoid.StartAttack(m_targetCreature, false);
    }

    private void UpdateFallAsleep(float dt)
    {
        if (m_fallAsleepDistance <= 0f || m_alerted) return;
        if (Vector3.Distance(transform.position, m_spawnPoint) > m_fallAsleepDistance) return;
        m_sleepTimer += dt;
        if (m_sleepTimer < 10f) return;
        m_sleepTimer = 0f;
        m_sleeping = true;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set("sleeping", true);
        StopMoving();
    }

    private void UpdateSleep(float dt)
    {
        StopMoving();
        Character enemy = FindEnemy();
        if (enemy != null && Vector3.Distance(enemy.transform.position, transform.position) < 5f) Wakeup();
    }

    private void Wakeup()
    {
        if (!m_sleeping) return;
        m_sleeping = false;
        m_sleepTimer = 0f;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set("sleeping", false);
    }

    public bool IsSleeping() => m_sleeping;

    /// <summary>A hit wakes the monster and makes the attacker its target if it has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        Wakeup();
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker)) SetTarget(attacker);
    }

    /// <summary>Makes a character the target (null clears it).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTarget(Character attacker)
    {
        if (attacker != null && (attacker == m_character || attacker.IsDead())) return;
        m_targetCreature = attacker;
        m_targetStatic = null;
        if (attacker != null) SetAlerted(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override Character GetTargetCreature() => m_targetCreature;

    public StaticTarget GetStaticTarget() => m_targetStatic;

    /// <summary>Whether the monster keeps chasing a target it can no longer sense.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HuntPlayer() => m_enableHuntPlayer || IsEventCreature();

    public bool DespawnInDay() => m_despawnInDay;

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("DespawnInDay", despawn);
    }

    public bool IsEventCreature() => m_eventCreature;

    public void SetEventCreature(bool eventCreature)
    {
        m_eventCreature = eventCreature;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("EventCreature", eventCreature);
    }
}

public partial class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    protected Character m_target;
    protected float m_inDangerTimer;

    /// <summary>Flees from an enemy it senses until it has been safe for a while; otherwise wanders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_target == null || m_target.IsDead()) m_target = FindEnemy();
        if (m_target != null && CanSenseTarget(m_target))
        {
            m_inDangerTimer = 0f;
            SetAlerted(true);
        }
        else
        {
            m_inDangerTimer += dt;
            if (m_inDangerTimer > m_timeToSafe)
            {
                m_target = null;
                SetAlerted(false);
            }
        }
        if (m_target != null && m_alerted) MoveTowards(transform.position - m_target.transform.position, true);
        else RandomMovement(dt);
        return true;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null) m_target = attacker;
    }
}
