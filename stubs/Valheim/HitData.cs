// Stand-in for Valheim's HitData (one hit: damage by type, resistances, attacker, binary form).
using System;
using UnityEngine;

public partial class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16,
        Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak
    }

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Self
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public float m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier; m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier; m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public DamageTypes Clone() => this;

        /// <summary>Damage that hurts characters (chop and pickaxe only hurt trees and rocks).</summary>
        public float GetTotalDamage()
            => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public DamageModifier m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        /// <summary>Overrides a type's modifier where the new one is not Normal (status effects, armor).</summary>
        public void Apply(DamageModifiers other)
        {
            Set(ref m_blunt, other.m_blunt); Set(ref m_slash, other.m_slash); Set(ref m_pierce, other.m_pierce);
            Set(ref m_chop, other.m_chop); Set(ref m_pickaxe, other.m_pickaxe); Set(ref m_fire, other.m_fire);
            Set(ref m_frost, other.m_frost); Set(ref m_lightning, other.m_lightning);
            Set(ref m_poison, other.m_poison); Set(ref m_spirit, other.m_spirit);
        }

        private static void Set(ref DamageModifier mine, DamageModifier other)
        {
            if (other != DamageModifier.Normal) mine = other;
        }

        public static float Factor(DamageModifier modifier)
        {
            switch (modifier)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public bool m_ranged;
    public bool m_ignorePVP;
    public short m_toolTier;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public float m_skillRaiseAmount = 1f;
    public float m_skillLevel;
    public float m_healthReturn;
    public float m_eitrAdd;
    public Collider m_hitCollider;
    public HitType m_hitType;

    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    /// <summary>Armor takes a share off every damage type: total × total / (total + armor) remains.</summary>
    public void ApplyArmor(float armor)
    {
        // This stub's formula differs from Valheim's. There, when armor is below half the total
        // damage, the damage minus the armor remains; otherwise damage × damage / (4 × armor)
        // remains. Example with 100 damage: armor 20 leaves 83.3 here but 80 in Valheim, and armor
        // 100 leaves 50 here but 25 in Valheim.
        if (armor <= 0f) return;
        float total = m_damage.GetTotalDamage();
        if (total <= 0f) return;
        m_damage.Modify(total / (total + armor));
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject instance = ZNetScene.instance.FindInstance(m_attacker);
        return instance != null ? instance.GetComponent<Character>() : null;
    }

    /// <summary>
    /// Scales each damage type by the victim's modifier for it and reports the modifier of the
    /// type that carried the most damage.
    /// </summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Scale(ref m_damage.m_blunt, modifiers.m_blunt, ref largest, ref significantModifier);
        Scale(ref m_damage.m_slash, modifiers.m_slash, ref largest, ref significantModifier);
        Scale(ref m_damage.m_pierce, modifiers.m_pierce, ref largest, ref significantModifier);
        Scale(ref m_damage.m_chop, modifiers.m_chop, ref largest, ref significantModifier);
        Scale(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref largest, ref significantModifier);
        Scale(ref m_damage.m_fire, modifiers.m_fire, ref largest, ref significantModifier);
        Scale(ref m_damage.m_frost, modifiers.m_frost, ref largest, ref significantModifier);
        Scale(ref m_damage.m_lightning, modifiers.m_lightning, ref largest, ref significantModifier);
        Scale(ref m_damage.m_poison, modifiers.m_poison, ref largest, ref significantModifier);
        Scale(ref m_damage.m_spirit, modifiers.m_spirit, ref largest, ref significantModifier);
    }

    private static void Scale(ref float damage, DamageModifier modifier, ref float largest, ref DamageModifier significant)
    {
        if (damage > largest)
        {
            largest = damage;
            significant = modifier;
        }
        damage *= DamageModifiers.Factor(modifier);
    }

    public void Serialize(ref ZPackage pkg)
    {
        pkg.Write(m_damage.m_damage); pkg.Write(m_damage.m_blunt); pkg.Write(m_damage.m_slash);
        pkg.Write(m_damage.m_pierce); pkg.Write(m_damage.m_chop); pkg.Write(m_damage.m_pickaxe);
        pkg.Write(m_damage.m_fire); pkg.Write(m_damage.m_frost); pkg.Write(m_damage.m_lightning);
        pkg.Write(m_damage.m_poison); pkg.Write(m_damage.m_spirit);
        pkg.Write((int)m_toolTier); pkg.Write(m_pushForce); pkg.Write(m_backstabBonus);
        pkg.Write(m_staggerMultiplier); pkg.Write(m_dodgeable); pkg.Write(m_blockable); pkg.Write(m_ranged);
        pkg.Write(m_ignorePVP); pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_statusEffectHash);
        pkg.Write(m_attacker); pkg.Write((int)m_skill); pkg.Write(m_skillRaiseAmount); pkg.Write(m_skillLevel);
        pkg.Write(m_healthReturn); pkg.Write(m_eitrAdd); pkg.Write((int)m_hitType);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle(); m_damage.m_blunt = pkg.ReadSingle(); m_damage.m_slash = pkg.ReadSingle();
        m_damage.m_pierce = pkg.ReadSingle(); m_damage.m_chop = pkg.ReadSingle(); m_damage.m_pickaxe = pkg.ReadSingle();
        m_damage.m_fire = pkg.ReadSingle(); m_damage.m_frost = pkg.ReadSingle(); m_damage.m_lightning = pkg.ReadSingle();
        m_damage.m_poison = pkg.ReadSingle(); m_damage.m_spirit = pkg.ReadSingle();
        m_toolTier = (short)pkg.ReadInt(); m_pushForce = pkg.ReadSingle(); m_backstabBonus = pkg.ReadSingle();
        m_staggerMultiplier = pkg.ReadSingle(); m_dodgeable = pkg.ReadBool(); m_blockable = pkg.ReadBool();
        m_ranged = pkg.ReadBool(); m_ignorePVP = pkg.ReadBool(); m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3();
        m_statusEffectHash = pkg.ReadInt(); m_attacker = pkg.ReadZDOID(); m_skill = (Skills.SkillType)pkg.ReadInt();
        m_skillRaiseAmount = pkg.ReadSingle(); m_skillLevel = pkg.ReadSingle(); m_healthReturn = pkg.ReadSingle();
        m_eitrAdd = pkg.ReadSingle(); m_hitType = (HitType)pkg.ReadInt();
    }
}
