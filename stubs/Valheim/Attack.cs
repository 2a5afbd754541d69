// Stand-in for Valheim's Attack (one swing or shot of a weapon: cost, timing, who it hits, the damage it deals).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public string m_attackOriginJoint = "";
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public float m_attackAngle = 90f;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_staminaReturnPerMissingHP;
    public float m_speedFactor = 0.2f;
    public float m_speedFactorRotation = 0.2f;
    public bool m_hitThroughWalls;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public float m_raiseSkillAmount = 1f;
    public float m_damageMultiplier = 1f;
    public float m_damageMultiplierPerMissingHP;
    public float m_damageMultiplierByTotalHealthMissing;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    /// <summary>Seconds from the start of the swing until it hits, and until it is over.</summary>
    public float m_triggerTime = 0.3f;
    public float m_duration = 0.8f;

    [NonSerialized] protected Humanoid m_character;
    [NonSerialized] protected ItemDrop.ItemData m_weapon;
    [NonSerialized] protected ItemDrop.ItemData m_ammoItem;
    [NonSerialized] protected Rigidbody m_body;
    [NonSerialized] protected ZSyncAnimation m_zanim;
    [NonSerialized] protected float m_time;
    [NonSerialized] protected bool m_triggered;

    public Attack Clone() => (Attack)MemberwiseClone();

    /// <summary>Pays the attack's stamina and eitr and starts its animation; false when the character cannot.</summary>
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_weapon = weapon;
        float stamina = m_attackStamina;
        if (stamina > 0f)
        {
            character.GetSEMan().ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
            if (!character.HaveStamina(stamina + 0.1f)) return false;
        }
        if (m_attackEitr > 0f && !character.HaveEitr(m_attackEitr)) return false;
        character.UseStamina(stamina);
        character.UseEitr(m_attackEitr);
        if (!string.IsNullOrEmpty(m_attackAnimation)) zanim?.SetTrigger(m_attackAnimation);
        weapon.m_shared.m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        m_time = 0f;
        m_triggered = false;
        return true;
    }

    /// <summary>Advances the swing; it hits once at the trigger time. False once it is over.</summary>
    public bool Update(float dt)
    {
        // Here the hit is fired when a timer reaches m_triggerTime; in Valheim the trigger comes
        // from an animation event sent through the character, not from this timer.
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        return m_time < m_duration;
    }

    public bool IsDone() => m_time >= m_duration;

    private void OnAttackTrigger()
    {
        if (m_character == null || m_character.IsDead()) return;
        m_weapon.m_shared.m_triggerEffect?.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        if (m_spawnOnTrigger != null)
            UnityEngine.Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
        switch (m_attackType)
        {
            case AttackType.Horizontal:
            case AttackType.Vertical:
                DoMeleeAttack();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            case AttackType.Projectile:
            case AttackType.TriggerProjectile:
                FireProjectile();
                break;
        }
    }

    /// <summary>Where the swing comes from (the origin joint, else the character) and which way it goes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = FindJoint(m_attackOriginJoint);
        attackDir = m_character.GetLookDir();
        if (attackDir.sqrMagnitude < 0.0001f) attackDir = m_character.transform.forward;
    }

    private Transform FindJoint(string name)
    {
        if (!string.IsNullOrEmpty(name))
            foreach (Transform t in m_character.GetComponentsInChildren<Transform>())
                if (t.name == name) return t;
        return m_character.transform;
    }

    /// <summary>Hits every character within reach in front of the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        // The swing starts at the origin joint (the character itself when it names none).
        Vector3 origin = originJoint.position + Vector3.up * m_attackHeight + attackDir * m_attackOffset;
        bool hitSomething = false;
        // Targets are only characters picked by distance and angle; Valheim's melee attack sweeps
        // physics casts from the origin and can also hit building pieces, trees, rocks and other
        // destructibles.
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!IsTarget(target)) continue;
            Vector3 toTarget = target.GetCenterPoint() - origin;
            float distance = toTarget.magnitude - target.GetRadius();
            if (distance > m_attackRange || Vector3.Angle(attackDir, new Vector3(toTarget.x, 0f, toTarget.z)) > m_attackAngle / 2f) continue;
            if (!m_hitThroughWalls && Character.Obstructed(origin, target.GetCenterPoint())) continue;
            Hit(target, target.GetCenterPoint(), toTarget.normalized);
            hitSomething = true;
        }
        if (hitSomething) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    /// <summary>Hits every character within range around the attacker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackOffset;
        bool hitSomething = false;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (!IsTarget(target) || Vector3.Distance(target.GetCenterPoint(), center) - target.GetRadius() > m_attackRange) continue;
            Hit(target, target.GetCenterPoint(), (target.GetCenterPoint() - center).normalized);
            hitSomething = true;
        }
        if (hitSomething) m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    private bool IsTarget(Character target)
        => target != null && target != m_character && !target.IsDead() && (BaseAI.IsEnemy(m_character, target) || target.IsPlayer() == false && m_character.IsPlayer());

    private void Hit(Character target, Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_point = point,
            m_dir = dir,
            m_blockable = true,
            m_dodgeable = true,
            m_skill = m_weapon.m_shared.m_skillType,
            m_skillLevel = m_character.GetSkillLevel(m_weapon.m_shared.m_skillType),
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier,
            m_backstabBonus = m_weapon.m_shared.m_backstabBonus,
            m_staggerMultiplier = m_staggerMultiplier,
            m_toolTier = (short)m_weapon.m_shared.m_toolTier,
            m_hitCollider = target.GetCollider(),
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        StatusEffect effect = m_weapon.m_shared.m_attackStatusEffect;
        if (effect != null && UnityEngine.Random.value < m_weapon.m_shared.m_attackStatusEffectChance)
            hit.m_statusEffectHash = effect.NameHash();
        target.Damage(hit);
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, point, Quaternion.identity);
    }

    /// <summary>Scales the damage by the attack's multipliers, the wielder's skill and status effects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        float factor = m_damageMultiplier * damageFactor;
        if (m_character is Player player) factor *= player.GetRandomSkillFactor(m_weapon.m_shared.m_skillType);
        factor *= 1f + (m_character.GetMaxHealth() - m_character.GetHealth()) * m_damageMultiplierPerMissingHP;
        factor *= 1f + (1f - m_character.GetHealthPercentage()) * m_damageMultiplierByTotalHealthMissing;
        if (m_character.IsPlayer() == false && Game.instance != null) factor *= Game.m_enemyDamageRate;
        hitData.m_damage.Modify(factor);
        m_character.GetSEMan().ModifyAttack(m_weapon.m_shared.m_skillType, ref hitData);
    }

    private void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        Vector3 origin = originJoint.position + Vector3.up * (originJoint == m_character.transform ? m_attackHeight : 0f);
        // One projectile flies straight along the look direction, and no ammo is used or added to
        // the damage, since m_ammoItem is never set; Valheim's attack can fire several projectiles
        // with an accuracy spread and uses up ammo.
        GameObject shot = UnityEngine.Object.Instantiate(m_attackProjectile, origin, Quaternion.LookRotation(attackDir));
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile == null) return;
        HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_skill = m_weapon.m_shared.m_skillType,
            m_pushForce = m_weapon.m_shared.m_attackForce * m_forceMultiplier, m_dodgeable = true, m_blockable = true, m_ranged = true };
        hit.SetAttacker(m_character);
        ModifyDamage(hit);
        projectile.Setup(m_character, attackDir * m_projectileVel, -1f, hit, m_weapon, m_ammoItem);
        m_character.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }
}
