// Stand-in for Valheim's Skills (a player's skill levels, raised by experience).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7,
        Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13,
        Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105,
        Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>Adds experience; a full level needs more the higher the level. True when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
    }

    /// <summary>Skill definitions known to every player; mods add theirs here.</summary>
    public List<SkillDef> m_skills = new List<SkillDef>();

    /// <summary>Skill definitions that libraries register for all players (custom skills).</summary>
    public static readonly List<SkillDef> s_customSkills = new List<SkillDef>();

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    protected virtual void Awake() => m_player = GetComponent<Player>();

    public SkillDef GetSkillDef(SkillType type)
    {
        foreach (SkillDef def in m_skills)
            if (def.m_skill == type) return def;
        foreach (SkillDef def in s_customSkills)
            if (def.m_skill == type) return def;
        return type == SkillType.None ? null : new SkillDef { m_skill = type };
    }

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(type);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[type] = skill;
        return skill;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor)) return;
        if (m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "Skill improved " + skillType + " " + (int)skill.m_level);
    }

    public float GetSkillLevel(SkillType skillType)
    {
        // A skill never raised is at level 0, and the status effects still modify it.
        float level = m_skillData.TryGetValue(skillType, out Skill skill) ? skill.m_level : 0f;
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>A factor around the skill factor, between 0.4 at level 0 and 1 at level 100.</summary>
    public float GetRandomSkillFactor(SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        float low = Mathf.Lerp(0.4f, 0.8f, factor);
        float high = Mathf.Lerp(0.6f, 1f, factor);
        return Mathf.Lerp(low, high, UnityEngine.Random.value);
    }

    /// <summary>Every skill the player knows: those with progress and every defined one (custom skills included).</summary>
    public List<Skill> GetSkillList()
    {
        foreach (SkillDef def in m_skills) GetSkill(def.m_skill);
        foreach (SkillDef def in s_customSkills) GetSkill(def.m_skill);
        return new List<Skill>(m_skillData.Values);
    }

    /// <summary>Death costs a share of every skill's level.</summary>
    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * 0.05f;
            skill.m_accumulator = 0f;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
