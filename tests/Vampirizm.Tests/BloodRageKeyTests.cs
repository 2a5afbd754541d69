/*
 * Tests blood rage through real key presses: the cost and buff, unequipping, the claw combo that
 * feeds on donors, the lunge, the end of rage with its cooldown, and the refusals. Ready rebuilds
 * a vampire with a set level and blood, clears the rage clock, idles the player at Spot and fills
 * stamina by reflection. Neck spawns a still, sturdy dummy to hit. UnarmedXp reads the Unarmed
 * skill's level and accumulator by reflection so they can be compared before and after. Each test
 * ends the rage and resets the cooldown in finally so the other tests are not refused.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Core;
using Vampirizm.Networking;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Blood rage pressed through the game's buttons: the effect, the claw combo and lunge, their RPCs and the end.</summary>
    public class BloodRageKeyTests
    {
        /// <summary>
        /// Open ground away from the other tests' areas; the dummies are placed relative to it.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(-300f, 35f, 300f);

        /// <summary>A vampire of the level with the blood, at night on open ground facing +z, rage idle and ready.</summary>
        private static VampireController Ready(float level = 60f, float blood = 60f)
        {
            VampireController v = TestGame.Vampire();
            v.SetLevel(level);
            v.AddBlood(1000f);
            // Adding 1000 and then draining Blood - blood leaves exactly the requested amount, for
            // example 60 whatever the capacity turned out to be.
            v.State.Drain(v.State.Blood - blood);
            ResetCooldown(v);
            Player p = TestGame.Idle(Spot);
            // Stamina is a private field; setting it to the private maximum keeps an attack from
            // being refused for lack of stamina.
            typeof(Player).GetField("m_stamina", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(p, typeof(Player).GetField("m_maxStamina", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p));
            Engine.Step(2);
            return v;
        }

        /// <summary>The rage's 60 s cooldown would refuse the next rage, in this test or another.</summary>
        private static void ResetCooldown(VampireController v)
            => typeof(BloodRageAbility).GetField("_clock", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(v.BloodRage, new BloodRageRules());

        private static Character Neck(Vector3 at)
        {
            // The dummy faces Spot with its AI off so it stays in place, and 1000 health lets it
            // take several claws without dying.
            var neck = Object.Instantiate(ZNetScene.instance.GetPrefab("Neck"), at, Quaternion.LookRotation(Spot - at)).GetComponent<Character>();
            neck.GetComponent<BaseAI>().enabled = false;
            neck.SetMaxHealth(1000f);
            neck.SetHealth(1000f);
            return neck;
        }

        private static (float, float) UnarmedXp(Player p)
        {
            // GetSkill is non-public, so it is called through reflection, and level and
            // accumulator are read off the skill object it returns.
            object skill = typeof(global::Skills).GetMethod("GetSkill", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(p.GetSkills(), new object[] { global::Skills.SkillType.Unarmed });
            return ((float)skill.GetType().GetField("m_level").GetValue(skill), (float)skill.GetType().GetField("m_accumulator").GetValue(skill));
        }

        [Fact]
        public void RageKeyBuffsUnequipsAndClawsDonorsForBloodOncePerSwingAndUnarmedXp()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            ItemDrop.ItemData club = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Club");
            p.EquipItem(club);
            Character neck = Neck(Spot + new Vector3(-0.4f, 0f, 1.4f)), second = Neck(Spot + new Vector3(0.4f, 0f, 1.4f));
            try
            {
                string shown = TestGame.Press("VampirizmBloodRage");
                Assert.True(v.BloodRage.Active, shown);
                // Rage started with 60 blood leaves 35.
                Assert.Equal(35f, v.State.Blood, 0);
                Assert.True(p.GetSEMan().HaveStatusEffect("VampirizmBloodRage".GetStableHashCode()));
                Assert.True(VampireNetwork.IsBloodRage(p));
                Assert.Null(p.RightItem);
                float swords = 10f;
                p.GetSEMan().ModifySkillLevel(global::Skills.SkillType.Swords, ref swords);
                // While raging, Run reads 20 and the status modifier leaves a Swords level of 10
                // unchanged.
                Assert.Equal((20f, 10f), (p.GetSkillLevel(global::Skills.SkillType.Run), swords));

                float health = neck.GetHealth(), blood = v.State.Blood;
                var xp = UnarmedXp(p);
                // Thirty frames of Attack hit both dummies, yet blood goes up by Reward only once
                // and Unarmed XP changes.
                TestGame.Press("Attack", 30);
                Assert.True(neck.GetHealth() < health && second.GetHealth() < health);
                Assert.Equal(blood + BloodRageCombatRules.Reward, v.State.Blood, 0);
                Assert.NotEqual(xp, UnarmedXp(p));

                // During rage the club cannot be equipped and StartAttack is refused, while the
                // blocker reports a block power of 15.
                Assert.False(p.EquipItem(club));
                Assert.False(p.StartAttack(null, false));
                Assert.Equal(15f, p.GetCurrentBlocker().m_shared.m_blockPower);
                Vector3 jump = Vector3.up * 8f;
                p.GetSEMan().ApplyStatusEffectJumpMods(ref jump);
                // A factor of sqrt(1.25) on the jump speed gives a jump 1.25 times as high,
                // because height grows with the square of the speed.
                Assert.Equal(8f * Mathf.Sqrt(1.25f), jump.y, 3);

                // Removing the status effect ends the rage: the club is equipped again and the
                // cooldown starts.
                p.GetSEMan().RemoveStatusEffect("VampirizmBloodRage".GetStableHashCode(), true);
                Engine.Step(2);
                Assert.False(v.BloodRage.Active);
                Assert.False(VampireNetwork.IsBloodRage(p));
                Assert.Equal(club, p.RightItem);
                Assert.True(v.BloodRage.OnCooldown);
                Assert.Contains(global::Localization.instance.Localize("$vampirizm_bloodrage_cooldown"), TestGame.Press("VampirizmBloodRage"));
            }
            finally
            {
                v.BloodRage.End();
                ResetCooldown(v);
                p.UnequipItem(club);
                p.GetInventory().RemoveItem(club);
                ZNetScene.instance.Destroy(neck.gameObject);
                ZNetScene.instance.Destroy(second.gameObject);
            }
        }

        [Fact]
        public void SecondaryAttackLungesAtTheTargetInTheCone()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            // The target is 1 m to the side and 4 m ahead, inside the lunge cone, and 40 frames of
            // SecondaryAttack carry the player to it.
            Character neck = Neck(Spot + new Vector3(1f, 0f, 4f));
            try
            {
                TestGame.Press("VampirizmBloodRage");
                float health = neck.GetHealth();
                TestGame.Press("SecondaryAttack", 40);
                Assert.True(Vector3.Distance(p.transform.position, neck.transform.position) < 3f);
                Assert.True(neck.GetHealth() < health);
            }
            finally { v.BloodRage.End(); ResetCooldown(v); ZNetScene.instance.Destroy(neck.gameObject); }
        }

        [Fact]
        public void RageRefusesLockedEmptyAndBusyWithoutSpending()
        {
            string Text(string token) => global::Localization.instance.Localize(token);
            // At level 19 the ability is locked, and the message names level 20.
            VampireController v = Ready(level: 19f);
            Assert.Contains(global::Localization.instance.Localize("$vampirizm_ability_locked", Text("$vampirizm_action_bloodrage"), "20"), TestGame.Press("VampirizmBloodRage"));
            // With 24 blood the rage is refused and the blood stays at 24.
            v = Ready(blood: 24f);
            Assert.Contains(Text("$vampirizm_ability_no_blood"), TestGame.Press("VampirizmBloodRage"));
            Assert.Equal(24f, v.State.Blood, 0);
            v = Ready();
            // Bat form makes the rage answer busy, and the rage never becomes active.
            TestGame.Press("VampirizmBatForm");
            Assert.True(v.BatForm.Active);
            Assert.Contains(Text("$vampirizm_bloodrage_busy"), TestGame.Press("VampirizmBloodRage"));
            v.BatForm.End(false);
            Assert.False(v.BloodRage.Active);
        }
    }
}
