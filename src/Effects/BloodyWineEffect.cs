/*
 * Defines a long potion-style status effect that raises Run by 20 and BloodMagic by 15. For the
 * local living player it also restores health, eitr and, for an active vampire, blood at one point
 * per elapsed whole second, up to Duration seconds.
 */
using System;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Effects
{
    public sealed class BloodyWineEffect : StatusEffect
    {
        internal const string EffectName = "VampirizmBloodyWineEffect";
        internal const float Duration = 900f;
        internal const float EitrCapacity = 100f;
        internal static readonly int EffectHash = EffectName.GetStableHashCode();

        internal static bool IsActive(Player player) => player.GetSEMan().HaveStatusEffect(EffectHash);
        public override void ModifySkillLevel(global::Skills.SkillType skill, ref float level)
        {
            if (skill == global::Skills.SkillType.Run) level += 20f;
            if (skill == global::Skills.SkillType.BloodMagic) level += 15f;
        }

        public override void UpdateStatusEffect(float dt)
        {
            float before = m_time;
            base.UpdateStatusEffect(dt);
            // The base update always runs. The restores apply only to the local player and only
            // while alive, out of the intro and not teleporting.
            if (!(m_character is Player player) || player != Player.m_localPlayer ||
                player.IsDead() || player.InIntro() || player.IsTeleporting()) return;
            // Counts whole-second boundaries crossed in this frame, capped at Duration. For
            // example, a before of 2.9 and an m_time of 3.1 give 3 - 2 = 1 tick. Once both values
            // reach 900, the result stays 0.
            int ticks = (int)Math.Min(m_time, Duration) - (int)Math.Min(before, Duration);
            if (ticks <= 0) return;
            player.Heal(ticks);
            player.AddEitr(ticks);
            VampireController controller = player.GetComponent<VampireController>();
            if (controller != null && controller.IsActiveVampire) controller.AddBlood(ticks);
        }
    }
}
