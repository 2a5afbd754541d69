/*
 * Runs in the live game through TestGame and Engine and checks that sacrifice bonuses written into
 * the vampire's state change real player numbers. Measure takes eleven readings through the game's
 * own status-effect, swimming, damage and food code. The test measures with empty progressions,
 * fills the bonus table and measures again, then compares ratios or differences. It then cures the
 * vampire and measures a third time. The finally block puts the saved progressions back, removes
 * the boar and releases the controls, so the shared player is left as it was found.
 */
using System;
using UnityEngine;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class SacrificeBonusTests
    {
        [Fact]
        public void EarnedBonusesRaiseAnActiveVampiresMovementCombatAndStats()
        {
            VampireController vampire = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            SacrificeProgression kept = vampire.State.Sacrifices;
            var essences = vampire.State.Essences;
            // A live boar six units away takes the outgoing slash probe.
            Character boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), player.transform.position + new Vector3(6f, 0f, -6f), Quaternion.identity).GetComponent<Character>();
            try
            {
                // Fresh progressions give a baseline with no earned bonuses or essences, so each
                // ratio reflects only the values set below.
                vampire.State.Essences = new BloodEssenceProgression();
                vampire.State.Sacrifices = new SacrificeProgression();
                float[] before = Measure(vampire, boar);
                var bonuses = vampire.State.Sacrifices.Bonuses;
                bonuses["run_speed_percent"] = 10f; bonuses["jump_height_percent"] = 21f; bonuses["parry_bonus_percent"] = 20f;
                bonuses["swim_speed_percent"] = 20f; bonuses["damage_slash_percent"] = 50f; bonuses["resist_fire_percent"] = 50f;
                bonuses["max_health_flat"] = 20f; bonuses["max_stamina_flat"] = 15f; bonuses["max_eitr_flat"] = 10f;
                bonuses["eitr_regen_flat"] = 5f; bonuses["max_blood_flat"] = 20f;
                float[] after = Measure(vampire, boar);
                Assert.Equal(1.1f, after[0] / before[0], 3);   // run
                Assert.Equal(1.1f, after[1] / before[1], 3);   // jump speed (height x1.21)
                Assert.Equal(1.2f, after[2] / before[2], 3);   // parry
                Assert.Equal(1.2f, after[3] / before[3], 3);   // swim
                Assert.Equal(1.5f, after[4] / before[4], 3);   // outgoing slash
                Assert.Equal(0.5f, after[5] / before[5], 3);   // incoming fire
                Assert.Equal(20f, after[6] - before[6], 1);    // max health (blood drains a little between)
                Assert.Equal(15f, after[7] - before[7], 1);    // max stamina
                Assert.Equal(10f, after[8] - before[8], 3);    // max eitr
                Assert.True(after[9] > before[9]);              // eitr regen
                Assert.Equal(20f, after[10] - before[10], 3);  // blood capacity
                // A cured player keeps the earned bonuses but gets none of them.
                vampire.Cure();
                // Only run speed, outgoing slash and incoming fire are compared with the baseline
                // here.
                float[] human = Measure(vampire, boar);
                Assert.Equal(before[0], human[0], 3);
                Assert.Equal(before[4], human[4], 3);
                Assert.Equal(before[5], human[5], 3);
            }
            finally
            {
                vampire.State.Sacrifices = kept;
                vampire.State.Essences = essences;
                ZNetScene.instance.Destroy(boar.gameObject);
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                Engine.Step(1);
            }
        }

        /// <summary>run factor, jump speed, parry bonus, swim speed, damage dealt, fire damage taken,
        /// max health, stamina, eitr, eitr regen, blood capacity.</summary>
        private static float[] Measure(VampireController vampire, Character boar)
        {
            Player player = Player.m_localPlayer;
            // A fixed launch vector of 8 upward goes through the status-effect jump modifiers, and
            // only its y is kept.
            Vector3 jump = Vector3.up * 8f;
            player.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
            // A base timed-block bonus of 2 goes through the same status-effect manager, so the
            // before/after ratio is the parry bonus alone.
            float parry = 2f;
            player.GetSEMan().ModifyTimedBlockBonus(ref parry);
            // Forward input plus one second of swimming gives a horizontal speed. The controls
            // stay set until the caller's finally block clears them.
            player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
            player.UpdateSwimming(1f);
            Vector3 swim = player.GetComponent<Rigidbody>().linearVelocity;
            var hit = new HitData();
            hit.m_damage.m_slash = 2f;
            hit.SetAttacker(player);
            float health = boar.GetHealth();
            // Each hit is healed back at once, so later probes and the next Measure call start
            // from the same health.
            boar.Damage(hit);
            float dealt = health - boar.GetHealth();
            boar.Heal(dealt, false);
            var burn = new HitData();
            burn.m_damage.m_fire = 10f;
            health = player.GetHealth();
            player.Damage(burn);
            float taken = health - player.GetHealth();
            player.Heal(taken, false);
            // Food totals come from GetTotalFoodValue. UpdateFood then runs for one second before
            // m_eiterRegen is read.
            player.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            player.UpdateFood(1f, false);
            return new[] { player.GetRunSpeedFactor(), jump.y, parry, new Vector2(swim.x, swim.z).magnitude, dealt, taken,
                hp, stamina, eitr, player.m_eiterRegen, vampire.Capacity };
        }
    }
}
