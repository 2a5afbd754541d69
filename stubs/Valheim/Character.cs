// Stand-in for Valheim's Character (any living creature or player: health, damage and death, movement, status effects).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public bool m_aiSkipTarget;
    public bool m_flying;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_swimSpeed = 2f;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_swimTurnSpeed = 100f;
    public float m_acceleration = 1f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.4f;
    public Transform m_eye;
    public Action m_onDeath;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected CapsuleCollider m_collider;
    protected Animator m_animator;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    protected BaseAI m_baseAI;
    protected GameObject m_visual;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected Vector3 m_currentVel = Vector3.zero;
    protected Vector3 m_lastGroundNormal = Vector3.up;
    protected float m_maxAirAltitude = -10000f;
    protected bool m_groundContact;
    protected bool m_run;
    protected bool m_crouchToggled;
    protected bool m_dead;
    protected int m_level = 1;
    protected float m_freezeTimer;
    protected float m_staggerTimer;
    protected float m_staggerDamage;
    protected float m_lastGroundTouch;
    protected float m_waterLevel = -10000f;
    private float m_lastHealth = float.NaN;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_animator = GetComponentInChildren<Animator>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        Transform visual = transform.Find("Visual");
        m_visual = visual != null ? visual.gameObject : gameObject;
        m_seman = new SEMan(this, m_nview);
        m_lookDir = transform.forward;
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register<float, bool>("RPC_Heal", RPC_Heal);
            m_nview.Register<float>("RPC_FreezeFrame", RPC_FreezeFrame);
            if (m_nview.GetZDO() != null && !IsPlayer())
                m_level = m_nview.GetZDO().GetInt("level", 1);
        }
        SetupCharacter();
    }

    /// <summary>What the kinds of character add to Awake (inventory, skills...).</summary>
    protected virtual void SetupCharacter() { }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    private void FixedUpdate()
    {
        if (m_nview != null && !m_nview.IsValid()) return;
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>One physics tick: status effects, then walking, swimming or flying, then turning.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        m_seman.Update(dt);
        if (IsDead()) return;
        if (m_freezeTimer > 0f) m_freezeTimer -= dt;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetMaxHealth() * 0.1f * dt);
        UpdateGroundContact();
        UpdateWater();
        if (IsSwimming()) UpdateSwimming(dt);
        else if (m_flying) UpdateFlying(dt);
        else UpdateWalking(dt);
        UpdateRotation(IsSwimming() ? m_swimTurnSpeed : m_run ? m_runTurnSpeed : m_turnSpeed, dt);
        if (m_zanim != null)
        {
            m_zanim.SetBool("onGround", m_groundContact);
            m_zanim.SetFloat("forward_speed", m_currentVel.magnitude);
        }
        UpdateCharacter(dt);
    }

    /// <summary>What the kinds of character add to each physics tick (attacks, player stats...).</summary>
    protected virtual void UpdateCharacter(float dt) { }

    /// <summary>The height of the ground under a point: the terrain, or a collider below.</summary>
    protected float GroundHeight(Vector3 point)
    {
        float height = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(point) : 0f;
        if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 50f) && hit.collider != m_collider)
            height = Mathf.Max(height, hit.point.y);
        return height;
    }

    private void UpdateGroundContact()
    {
        // Ground comes only from the terrain height and one downward ray, and the ground normal is
        // always straight up, so slopes never tilt movement in this stub. Valheim instead takes
        // ground contact and its normal from the body's collision contacts. This stub also tracks
        // m_maxAirAltitude but deals no fall damage on landing, whereas Valheim hurts a player who
        // lands after falling more than a few meters.
        Vector3 position = transform.position;
        float ground = GroundHeight(position);
        bool wasOnGround = m_groundContact;
        m_groundContact = !m_flying && position.y <= ground + 0.05f;
        if (m_groundContact && m_body != null)
        {
            // Standing on the ground: no falling through it.
            if (position.y < ground) transform.position = new Vector3(position.x, ground, position.z);
            Vector3 velocity = m_body.linearVelocity;
            if (velocity.y < 0f) m_body.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
            m_lastGroundNormal = Vector3.up;
            m_lastGroundTouch = 0f;
            if (!wasOnGround) m_maxAirAltitude = position.y;
        }
        else
        {
            m_lastGroundTouch += Time.fixedDeltaTime;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, position.y);
        }
    }

    private void UpdateWater()
    {
        // The water level here is the flat sea level from ZoneSystem, with no waves and no other
        // liquid. Valheim measures the liquid surface at the character's position, waves included,
        // so swimming and InWater can differ from the game near the surface.
        m_waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
    }

    /// <summary>Moves the body toward the wanted walking velocity along the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed * GetRunSpeedFactor() : IsCrouching() ? m_crouchSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        if (InAttack() || IsStaggering() || m_freezeTimer > 0f) speed = 0f;
        Vector3 wanted = m_moveDir * speed;
        m_currentVel = Vector3.Lerp(m_currentVel, wanted, Mathf.Clamp01(m_acceleration * dt * 10f));
        if (m_body == null) return;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 along = m_groundContact ? Vector3.ProjectOnPlane(m_currentVel, m_lastGroundNormal) : m_currentVel;
        m_body.linearVelocity = new Vector3(along.x, m_groundContact ? Mathf.Max(velocity.y, along.y) : velocity.y, along.z);
    }

    /// <summary>Moves the body at the water surface toward the wanted swimming velocity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSwimming(float dt)
    {
        float speed = m_run ? m_swimSpeed * 1.5f : m_swimSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 wanted = m_moveDir * speed;
        wanted.y = 0f;
        m_currentVel = Vector3.Lerp(m_currentVel, wanted, Mathf.Clamp01(m_acceleration * dt * 5f));
        if (m_body == null) return;
        float surface = m_waterLevel - m_swimDepth;
        float lift = Mathf.Clamp((surface - transform.position.y) * 2f, -2f, 2f);
        m_body.linearVelocity = new Vector3(m_currentVel.x, lift, m_currentVel.z);
    }

    /// <summary>Flies in the move direction, up and down included.</summary>
    private void UpdateFlying(float dt)
    {
        float speed = m_run ? m_flyFastSpeed : m_flySlowSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * speed, Mathf.Clamp01(m_acceleration * dt * 5f));
        if (m_body != null) m_body.linearVelocity = m_currentVel;
    }

    /// <summary>Turns the body toward the look direction; returns the angle still to turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float UpdateRotation(float turnSpeed, float dt)
    {
        Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (flat.sqrMagnitude < 0.0001f) return 0f;
        Quaternion target = Quaternion.LookRotation(flat.normalized);
        Quaternion rotation = Quaternion.RotateTowards(transform.rotation, target, turnSpeed * dt);
        transform.rotation = rotation;
        return Quaternion.Angle(rotation, target);
    }

    // ---- movement controls ----

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir;
    public Vector3 GetMoveDir() => m_moveDir;
    public void SetRun(bool run) => m_run = run;
    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized;
    }
    public Vector3 GetLookDir() => m_lookDir;
    public virtual float GetRunSpeedFactor() => 1f;
    public virtual bool IsCrouching() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || IsDead() || InAttack() || IsStaggering() || !HaveStamina(JumpStamina()))) return;
        Vector3 jump = Vector3.up * m_jumpForce + m_moveDir * m_speed * 0.3f;
        m_seman.ApplyStatusEffectJumpMods(ref jump);
        UseStamina(JumpStamina());
        ForceJump(jump);
    }

    protected virtual float JumpStamina() => 0f;

    public void ForceJump(Vector3 vel, bool effects = true)
    {
        if (m_body == null) return;
        Vector3 velocity = m_body.linearVelocity;
        m_body.linearVelocity = new Vector3(velocity.x + vel.x, vel.y, velocity.z + vel.z);
        m_groundContact = false;
        m_maxAirAltitude = transform.position.y;
        if (effects && m_zanim != null) m_zanim.SetTrigger("jump");
    }

    public bool IsOnGround() => m_groundContact || m_lastGroundTouch < 0.2f && !m_flying;
    public bool IsSwimming() => !m_flying && m_waterLevel - transform.position.y > m_swimDepth;
    public bool IsFlying() => m_flying;
    public bool InWater() => m_waterLevel > transform.position.y;

    // ---- health ----

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed", false);
    public virtual bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsAttached() => false;
    public virtual bool InGhostMode() => false;
    public virtual bool InDebugFlyMode() => false;
    public virtual bool IsStaggering() => m_staggerTimer > 0f;
    public virtual bool IsKnockedBack() => false;
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        // Only the level and the ZDO change here. Valheim's SetLevel also recomputes the maximum
        // health for the new level, so in this stub a max_health already stored in the ZDO is left
        // as it was.
        m_level = Mathf.Max(1, level);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", m_level);
    }

    /// <summary>Base maximum health: m_health, multiplied by the level for creatures.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxHealthBase() => IsPlayer() ? m_health : m_health * m_level;

    public float GetMaxHealth()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", GetMaxHealthBase()) : GetMaxHealthBase();

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    /// <summary>The health in the ZDO; once the ZDO is gone (a dead creature), the last health it had.</summary>
    public float GetHealth()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth())
            : float.IsNaN(m_lastHealth) ? GetMaxHealth() : m_lastHealth;

    private void StoreHealth(float health)
    {
        m_lastHealth = health;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        StoreHealth(Mathf.Min(health, GetMaxHealth()));
        if (health <= 0f && !IsDead()) OnDeath();
    }

    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null) return;
        m_nview.InvokeRPC("RPC_Heal", hp, showText);
    }

    private void RPC_Heal(long sender, float hp, bool showText)
    {
        // showText is never read in this stub, so no heal number appears. Valheim's RPC_Heal shows
        // the healed amount as floating text when showText is true.
        if (!m_nview.IsOwner() || IsDead()) return;
        float health = GetHealth();
        float max = GetMaxHealth();
        if (health >= max) return;
        StoreHealth(Mathf.Min(health + hp, max));
    }

    // ---- damage ----

    /// <summary>Sends the hit to the owner of the character, who applies it in RPC_Damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>The owner's side of a hit: resistances, armor, then the damage itself, push and status effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead() || GetHealth() <= 0f || IsTeleporting() || InDodge() && hit.m_dodgeable) return;
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer() && IsPlayer() && !hit.m_ignorePVP
            && (!((Player)attacker).IsPVPEnabled() || !((Player)this).IsPVPEnabled())) return;
        if (hit.m_blockable && IsBlocking() && BlockAttack(hit, attacker)) return;
        // m_backstabBonus is never applied in this stub. Valheim multiplies the hit's damage by it
        // when a creature whose AI is not alerted is struck.
        HitData.DamageModifiers mods = GetDamageModifiers();
        hit.ApplyResistance(mods, out HitData.DamageModifier significant);
        if (IsPlayer())
        {
            float armor = GetBodyArmor();
            hit.ApplyArmor(armor);
            DamageArmorDurability(hit);
        }
        float total = hit.GetTotalDamage();
        ApplyDamage(hit, true, true, significant);
        if (IsDead()) return;
        if (hit.m_pushForce > 0f && m_body != null && hit.m_dir.sqrMagnitude > 0f)
            m_body.AddForce(hit.m_dir.normalized * hit.m_pushForce * 0.1f, ForceMode.VelocityChange);
        m_staggerDamage += total * hit.m_staggerMultiplier;
        if (m_staggerDamage >= GetMaxHealth() * 0.4f)
        {
            m_staggerDamage = 0f;
            m_staggerTimer = 1f;
            m_zanim?.SetTrigger("stagger");
        }
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect effect = m_seman.AddStatusEffect(hit.m_statusEffectHash, true, 0, hit.m_skillLevel);
            if (effect != null && attacker != null) effect.SetAttacker(attacker);
        }
        if (m_baseAI != null) m_baseAI.OnDamaged(total, attacker);
    }

    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    public virtual float GetBodyArmor() => 0f;
    public virtual void DamageArmorDurability(HitData hit) { }

    /// <summary>Lowers health by the hit's damage; at zero the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        // showDamageText and mod are never read in this stub, so no damage number appears.
        // Valheim's ApplyDamage shows the damage as floating text, styled by the modifier, when
        // showDamageText is true.
        if (IsDead() || m_nview == null || !m_nview.IsValid()) return;
        float damage = hit.GetTotalDamage();
        if (triggerEffects && damage > 0f) m_hitEffects?.Create(hit.m_point, Quaternion.identity, transform);
        float health = GetHealth() - damage;
        StoreHealth(health);
        if (health <= 0f) OnDeath();
    }

    /// <summary>The character's damage modifiers with those of its status effects (and armor) applied.</summary>
    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        ApplyArmorDamageMods(ref mods);
        m_seman.ApplyDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    /// <summary>Death: effects, drops and the character's removal from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects?.Create(transform.position, transform.rotation, transform);
        m_onDeath?.Invoke();
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    public void FreezeFrame(float duration)
    {
        if (m_nview != null) m_nview.InvokeRPC(ZNetView.Everybody, "RPC_FreezeFrame", duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_FreezeFrame(long sender, float duration)
    {
        m_freezeTimer = duration;
        if (m_zanim != null) m_zanim.FreezeFrame(duration);
    }

    // ---- stamina, eitr, skills (players have them) ----

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float eitr) { }
    public virtual float GetSkillLevel(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false) { }

    // ---- body ----

    public SEMan GetSEMan() => m_seman;
    public ZSyncAnimation GetZAnim() => m_zanim;
    public GameObject GetVisual() => m_visual;
    public CapsuleCollider GetCollider() => m_collider;
    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;
    private float GetHeight() => m_collider != null ? Mathf.Max(m_collider.height, m_collider.radius * 2f) : 2f;

    public Vector3 GetCenterPoint()
        => m_collider != null ? m_collider.transform.TransformPoint(m_collider.center) : transform.position + Vector3.up * 1f;

    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * GetHeight() * 0.9f;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * GetHeight() * 0.9f;

    /// <summary>Whether something solid other than a character lies between two points.</summary>
    internal static bool Obstructed(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        foreach (RaycastHit hit in Physics.RaycastAll(from, delta.normalized, delta.magnitude))
            if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<Character>() == null) return true;
        return false;
    }

    /// <summary>Shows or hides the character's model.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        if (m_visual == null) return;
        foreach (Renderer renderer in m_visual.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = visible;
    }

}
