// Stand-in for Valheim's status effects (StatusEffect and the kinds the plug-in uses: stats, rested, frost).
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public string m_tooltip = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    public float m_ttl;
    /// <summary>Damage per second the effect deals while it runs (poison, burning).</summary>
    public HitData.DamageTypes m_damagePerSecond;
    public HitData.DamageModifiers m_mods;

    [System.NonSerialized] public float m_time;
    [System.NonSerialized] public Character m_character;
    [System.NonSerialized] private int m_nameHash;
    [System.NonSerialized] public Character m_attacker;

    public int NameHash() => m_nameHash != 0 ? m_nameHash : (m_nameHash = name.GetStableHashCode());

    public StatusEffect Clone()
    {
        StatusEffect copy = Object.Instantiate(this);
        copy.name = name;
        copy.m_nameHash = NameHash();
        return copy;
    }

    public virtual bool CanAdd(Character character) => true;

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage) && character is Player player)
            player.Message(m_startMessageType, m_startMessage);
        m_startEffects?.Create(character.GetCenterPoint(), character.transform.rotation, character.transform);
    }

    public virtual void SetAttacker(Character attacker) => m_attacker = attacker;

    public virtual void UpdateStatusEffect(float dt)
    {
        float before = m_time;
        m_time += dt;
        if (m_damagePerSecond.GetTotalDamage() <= 0f || m_character == null) return;
        int ticks = (int)m_time - (int)before;
        for (int i = 0; i < ticks && !m_character.IsDead(); i++)
        {
            HitData hit = new HitData { m_damage = m_damagePerSecond, m_point = m_character.GetCenterPoint() };
            hit.m_hitType = m_damagePerSecond.m_poison > 0f ? HitData.HitType.Poisoned
                : m_damagePerSecond.m_frost > 0f ? HitData.HitType.Freezing : HitData.HitType.Burning;
            if (m_attacker != null) hit.SetAttacker(m_attacker);
            m_character.Damage(hit);
        }
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character is Player player)
            player.Message(MessageHud.MessageType.TopLeft, m_stopMessage);
        if (m_character != null)
            m_stopEffects?.Create(m_character.GetCenterPoint(), m_character.transform.rotation, m_character.transform);
    }

    public void ResetTime() => m_time = 0f;

    /// <summary>Sets the time already run, so the effect lasts m_ttl minus this.</summary>
    public void SetDuration(float time) => m_time = time;

    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyArmor(ref float armor) { }
    public virtual void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

/// <summary>A status effect that changes the character's numbers while it runs.</summary>
public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_speedModifier;
    public float m_jumpModifier;
    public float m_addArmor;
    public float m_timedBlockBonus;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public float m_damageModifier = 1f;

    public override void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) => jump += baseJump * m_jumpModifier;
    public override void ModifyHealthRegen(ref float regenMultiplier) => regenMultiplier *= m_healthRegenMultiplier;
    public override void ModifyStaminaRegen(ref float staminaRegen) => staminaRegen *= m_staminaRegenMultiplier;
    public override void ModifyEitrRegen(ref float eitrRegen) => eitrRegen *= m_eitrRegenMultiplier;
    public override void ModifyArmor(ref float armor) => armor += m_addArmor;
    public override void ModifyTimedBlockBonus(ref float timedBlockBonus) => timedBlockBonus += m_timedBlockBonus;
    /// <summary>
    /// The skill argument is ignored in this stub, so every attack is scaled; Valheim scales an
    /// attack only when its skill matches the effect's attack skill, or when that skill is All.
    /// </summary>
    public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData) => hitData.m_damage.Modify(m_damageModifier);

    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_raiseSkill != Skills.SkillType.None && (m_raiseSkill == skill || m_raiseSkill == Skills.SkillType.All))
            level += m_raiseSkillModifier;
    }
}

/// <summary>Rested: its length grows with the comfort around the player when it starts.</summary>
public partial class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;
    private const float ComfortRadius = 10f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (character is Player player)
            m_ttl = m_baseTTL + (CalculateComfortLevel(player) - 1) * m_TTLPerComfortLevel;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(Player player)
    {
        return player == null ? 0 : CalculateComfortLevel(player.InShelter(), player.transform.position);
    }

    /// <summary>1, plus 1 for shelter, plus the best comfort of each comfort group nearby.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1 + (inShelter ? 1 : 0);
        Dictionary<Piece.ComfortGroup, int> best = new Dictionary<Piece.ComfortGroup, int>();
        int ungrouped = 0;
        foreach (Piece piece in GetNearbyComfortPieces(position))
        {
            if (piece == null) continue;
            if (piece.m_comfortGroup == Piece.ComfortGroup.None)
            {
                ungrouped += piece.m_comfort;
                continue;
            }
            best.TryGetValue(piece.m_comfortGroup, out int current);
            best[piece.m_comfortGroup] = Mathf.Max(current, piece.m_comfort);
        }
        foreach (int value in best.Values) comfort += value;
        return comfort + ungrouped;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        List<Piece> pieces = new List<Piece>();
        foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (piece.m_comfort > 0 && Vector3.Distance(piece.transform.position, point) <= ComfortRadius)
                pieces.Add(piece);
        return pieces;
    }
}

/// <summary>Frost: slows the character, most at the start.</summary>
public partial class SE_Frost : StatusEffect
{
    public float m_minSpeedFactor = 0.4f;
    public float[] m_frostSlowMultipliers = { 1f };

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        float slow = m_frostSlowMultipliers != null && m_frostSlowMultipliers.Length > 0 ? m_frostSlowMultipliers[0] : 1f;
        float factor = Mathf.Lerp(m_minSpeedFactor, 1f, m_ttl > 0f ? Mathf.Clamp01(m_time / m_ttl) : 1f);
        speed *= Mathf.Lerp(1f, factor, slow);
    }
}
