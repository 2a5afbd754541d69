// Stand-in for Valheim's SEMan (a character's running status effects: add, find, tick, expire, modifiers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly List<StatusEffect> m_removeStatusEffects = new List<StatusEffect>();
    protected Character m_character;
    /// <summary>
    /// m_nview is stored but never used, so adding, removing and ticking effects stays local. The
    /// game's SEMan instead forwards adds to the owner by RPC and shares the running effects
    /// through the network object.
    /// </summary>
    protected ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    /// <summary>Adds a copy of the template; an effect already running is kept (its time restarts when asked).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        // This stub returns the effect that is already running, where the game returns null. The
        // stub also ignores itemLevel and skillLevel, which the game passes to the effect's
        // SetLevel, both on a time reset and on a new copy.
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        StatusEffect copy = statusEffect.Clone();
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    /// <summary>Adds the status effect that ObjectDB knows under this name hash.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (nameHash == 0) return null;
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template == null ? null : AddStatusEffect(template, resetTime, itemLevel, skillLevel);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        return effect != null && RemoveStatusEffect(effect, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se)) return false;
        if (!quiet) se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect effect in new List<StatusEffect>(m_statusEffects))
            RemoveStatusEffect(effect, quiet);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }

    /// <summary>Ticks every effect and removes those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            if (!m_statusEffects.Contains(effect)) continue;
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_removeStatusEffects.Add(effect);
        }
        foreach (StatusEffect effect in m_removeStatusEffects)
            RemoveStatusEffect(effect);
        m_removeStatusEffects.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyJump(baseJump, ref jump);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySkillLevel(skill, ref level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyTimedBlockBonus(ref float timedBlockBonus)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyTimedBlockBonus(ref timedBlockBonus);
    }

    public void ModifyHealthRegen(ref float regenMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyHealthRegen(ref regenMultiplier);
    }

    public void ModifyStaminaRegen(ref float staminaMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyStaminaRegen(ref staminaMultiplier);
    }

    public void ModifyEitrRegen(ref float eitrMultiplier)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyEitrRegen(ref eitrMultiplier);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttack(skill, ref hitData);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }

    public void ApplyArmorMods(ref float armor)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyArmor(ref armor);
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect effect in m_statusEffects) effect.ModifyDamageMods(ref mods);
    }
}
