/*
 * Burns a player who carries silver items. SilverContact is a timer that fires once per interval
 * during continuous contact and restarts when contact ends. The controller asks the silver
 * registry how many contact stacks the inventory holds, and warns once when contact begins. On
 * each timer firing it applies burning damage equal to stacks times the configured per-stack
 * damage.
 */
using System;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Effects
{
    public sealed class SilverContact
    {
        private float _timer;
        public bool Touching { get; private set; }

        /// <summary>Damage and repeat clocks start on contact, independent of total carried mass.</summary>
        public bool Update(bool touching, float dt, float interval)
        {
            if (!touching || float.IsNaN(dt) || dt < 0f) { Reset(); return false; }
            // Intervals below 0.1 seconds are raised to 0.1.
            float tick = Math.Max(0.1f, interval);
            // On first contact the timer starts at one full interval, so the first damage comes
            // after one interval and never at the moment of touching.
            if (!Touching) { Touching = true; _timer = tick; }
            _timer -= dt;
            if (_timer > 0f) return false;
            _timer += tick;
            // After a long frame the timer can stay at or below zero even with one interval added
            // back. For example, with timer 0.5, interval 1 and dt 5: 0.5 - 5 + 1 = -3.5, so it is
            // reset to 1. This gives at most one firing per update.
            if (_timer <= 0f) _timer = tick; // resynchronize after long pauses/hitches
            return true;
        }

        public void Reset() { Touching = false; _timer = 0f; }

        /// <summary>Simple per-stack silver damage; total damage == silver stacks times per-stack damage.</summary>
        public static float TickDamage(int stacks, float perStack)
        {
            // Negative stacks or a negative per-stack value count as zero, and a non-finite
            // product gives no damage.
            float damage = Math.Max(0, stacks) * Math.Max(0f, perStack);
            return float.IsNaN(damage) || float.IsInfinity(damage) ? 0f : damage;
        }
    }

    internal sealed class SilverContactController
    {
        private readonly SilverContact _contact = new SilverContact();

        internal void Tick(Player player, float dt)
        {
            VampireConfig settings = Plugin.Instance.Settings;
            // Disable the per-frame scan at zero damage.
            int stacks = settings.SilverContactDamage.Value > 0f
                ? SilverRegistry.ContactStacks(player.GetInventory()) : 0;
            // Read before Update sets Touching, so the warning appears only on the frame contact
            // begins.
            bool first = stacks > 0 && !_contact.Touching;
            bool tick = _contact.Update(stacks > 0, dt, settings.SilverContactInterval.Value);
            if (first) player.Message(MessageHud.MessageType.Center, "$vampirizm_silver_warning");
            if (!tick) return;
            float damage = SilverContact.TickDamage(stacks, settings.SilverContactDamage.Value);
            // No hit is built when damage is zero, for example when the configured damage is zero.
            if (damage <= 0f) return;
            HitData hit = new HitData();
            hit.m_damage.m_damage = damage;
            hit.m_hitType = HitData.HitType.Burning;
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.down;
            player.Damage(hit);
        }

        internal void Reset() => _contact.Reset();
    }
}
