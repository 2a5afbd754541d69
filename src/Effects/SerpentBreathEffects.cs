/*
 * Provides poison and frost damage-over-time effects that serpent-style breath attacks apply.
 * Create copies the icon, text and visuals from an existing status-effect prefab into a new
 * instance of either class, gives it a fixed lifetime and registers it with Jotunn. Each frame,
 * both effect classes pass the time before and after the base update to Tick, which deals one hit
 * per whole second elapsed. Targets immune to the damage type, or ignoring it, refuse the effect.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Effects
{
    /// <summary>
    /// The poison variant records the attacker it is given so that each damage tick credits that
    /// character.
    /// </summary>
    public sealed class SerpentPoisonEffect : StatusEffect
    {
        private Character _attacker;
        public override bool CanAdd(Character character) =>
            SerpentBreathEffects.CanAdd(character, HitData.DamageType.Poison);
        public override void SetAttacker(Character attacker) => _attacker = attacker;
        /// <summary>
        /// The effect ends as soon as elapsed time reaches its lifetime.
        /// </summary>
        public override bool IsDone() => m_time >= m_ttl;
        public override void UpdateStatusEffect(float dt)
        {
            // The time is read before the base update advances m_time, so Tick sees exactly the
            // interval that passed in this frame.
            float before = m_time; base.UpdateStatusEffect(dt);
            SerpentBreathEffects.Tick(m_character, _attacker, before, m_time, false);
        }
    }

    public sealed class SerpentFrostEffect : SE_Frost
    {
        private Character _attacker;
        public override bool CanAdd(Character character) =>
            SerpentBreathEffects.CanAdd(character, HitData.DamageType.Frost);
        public override void SetAttacker(Character attacker) => _attacker = attacker;
        public override bool IsDone() => m_time >= m_ttl;
        public override void UpdateStatusEffect(float dt)
        {
            float before = m_time; base.UpdateStatusEffect(dt);
            SerpentBreathEffects.Tick(m_character, _attacker, before, m_time, true);
        }
    }

    internal static class SerpentBreathEffects
    {
        internal const string PoisonName = "VampirizmSerpentPoisonEffect";
        internal const string FrostName = "VampirizmSerpentFrostEffect";
        internal const float Duration = 10f;
        internal const float DamagePerSecond = 7f;

        /// <summary>
        /// Throws when the source prefab is absent from Jotunn's cache. Otherwise the copy keeps
        /// the source's name, icon, effects and message, takes a lifetime of Duration, and is
        /// registered as a custom status effect before being returned.
        /// </summary>
        internal static T Create<T>(string name, string source) where T : StatusEffect
        {
            StatusEffect vanilla = PrefabManager.Cache.GetPrefab<StatusEffect>(source);
            if (vanilla == null) throw new InvalidOperationException("Missing serpent status effect: " + source);
            T effect = ScriptableObject.CreateInstance<T>();
            effect.name = name; effect.m_name = vanilla.m_name; effect.m_tooltip = vanilla.m_tooltip;
            effect.m_icon = vanilla.m_icon; effect.m_flashIcon = vanilla.m_flashIcon;
            effect.m_startEffects = vanilla.m_startEffects; effect.m_stopEffects = vanilla.m_stopEffects;
            effect.m_startMessage = vanilla.m_startMessage; effect.m_ttl = Duration;
            // Frost slow settings are copied only when both the new effect and the source are
            // SE_Frost.
            if (effect is SE_Frost frost && vanilla is SE_Frost vanillaFrost)
            {
                frost.m_minSpeedFactor = vanillaFrost.m_minSpeedFactor;
                frost.m_frostSlowMultipliers = vanillaFrost.m_frostSlowMultipliers;
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            return effect;
        }

        /// <summary>
        /// The effect is refused when the target's modifier for this damage type is Immune or
        /// Ignore; any other modifier lets it apply.
        /// </summary>
        internal static bool CanAdd(Character character, HitData.DamageType type)
        {
            var response = character.GetDamageModifiers().GetModifier(type);
            return response != HitData.DamageModifier.Immune && response != HitData.DamageModifier.Ignore;
        }

        internal static void Tick(Character character, Character attacker, float previousTime, float time, bool frost)
        {
            // Whole seconds crossed, capped at Duration. For example, a previousTime of 4.8 and a
            // time of 6.1 give 6 - 4 = 2 hits of 7. Over the full 10 seconds that is at most 10
            // hits, or 70 damage before scaling and resistance. The loop stops early if the target
            // dies.
            int ticks = (int)Math.Min(time, Duration) - (int)Math.Min(previousTime, Duration);
            for (int index = 0; index < ticks && !character.IsDead(); index++)
            {
                HitData hit = new HitData { m_point = character.GetCenterPoint(),
                    m_hitType = frost ? HitData.HitType.Freezing : HitData.HitType.Poisoned };
                if (frost) hit.m_damage.m_frost = DamagePerSecond; else hit.m_damage.m_poison = DamagePerSecond;
                if (attacker != null) hit.SetAttacker(attacker);
                // Difficulty scaling and the global enemy damage rate apply only when a non-player
                // attacker is recorded. Player attackers and unknown sources deal the base 7.
                if (attacker != null && !attacker.IsPlayer())
                {
                    hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(character.transform.position));
                    hit.ApplyModifier(Game.m_enemyDamageRate);
                }
                HitData.DamageModifier modifier;
                // Resistance is applied to the hit, and the resulting modifier is passed on to
                // ApplyDamage.
                hit.ApplyResistance(character.GetDamageModifiers(), out modifier);
                character.ApplyDamage(hit, true, false, modifier);
            }
        }
    }
}
