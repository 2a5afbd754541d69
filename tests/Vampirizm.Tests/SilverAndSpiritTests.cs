/*
 * Exercises the vampire's silver and spirit rules in the live game, comparing each against a human
 * baseline. It covers silver carried in the inventory, silver weapons and arrows striking a
 * vampire, spirit damage, and the unarmed and Bear-essence attack bonuses. AtNight prepares the
 * player and registers restore steps in _undo, and Carry, Lost and Run are the probes the tests
 * combine. Settings change through Set. Every change made here to time, items, enemy damage rate,
 * random state or essences has a matching undo action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Silver contact, silver and spirit hits and the unarmed bonus, through the game's damage and attack paths.</summary>
    public class SilverAndSpiritTests : UndoingTests
    {
        private const string Warning = "Silver burns your skin!";
        /// <summary>The local player (a vampire or not) at midnight, out of the sun, at full health with no blood drain or regeneration.</summary>
        private Player AtNight(bool vampire)
        {
            VampireController controller = vampire ? TestGame.Vampire() : TestGame.Human();
            Player player = Player.m_localPlayer;
            // Regen and drain are zeroed so health moves only through the hits and burns under
            // test.
            Set(Plugin.Instance.Settings.RegenPerBlood, 0f);
            Set(Plugin.Instance.Settings.DrainPerMinute, 0f);
            double time = ZNet.instance.GetTimeSeconds();
            BloodEssenceProgression essences = controller.State.Essences;
            // Time and essences are captured before any change, so the undo puts back what existed
            // before this call.
            _undo.Add(() => { ZNet.instance.SetNetTime(time); controller.State.Essences = essences; controller.SaveState(); player.SetHealth(player.GetMaxHealth()); });
            long day = EnvMan.instance.m_dayLengthSec;
            // Rounds up to the start of the next day, which the summary treats as midnight; for
            // example, 2000 s with an 1800 s day becomes 3600 s.
            ZNet.instance.SetNetTime((Math.Floor(time / day) + 1) * day);
            Engine.Step(1);
            // Health is refilled after the frame step so each test starts at exactly the maximum.
            player.SetHealth(player.GetMaxHealth());
            return player;
        }

        /// <summary>Steps the frames and returns what the game showed.</summary>
        private static string Run(int frames) => TestGame.Shown(() => Engine.Step(frames));

        private void Carry(Player player, params string[] prefabs)
        {
            Inventory inventory = player.GetInventory();
            foreach (string prefab in prefabs)
            {
                GameObject item = ZNetScene.instance.GetPrefab(prefab);
                inventory.AddItem(item, 1);
                // The undo removes the item by its shared name, up to 99 of them.
                _undo.Add(() => inventory.RemoveItem(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 99));
            }
        }

        /// <summary>Health lost by the player to one hit through Character.Damage.</summary>
        private static float Lost(Player player, float slash, float spirit)
        {
            // Filling health first means every call measures its loss from the same starting
            // point.
            player.SetHealth(player.GetMaxHealth());
            float before = player.GetHealth();
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_damage.m_spirit = spirit;
            player.Damage(hit);
            return before - player.GetHealth();
        }

        [Fact]
        public void CarriedSilverWarnsThenBurnsPerStackEachInterval()
        {
            Player player = AtNight(true);
            Set(Plugin.Instance.Settings.SilverContactInterval, 0.25f);
            Carry(player, "Silver", "SilverOre");
            float max = player.GetMaxHealth();
            // The first frame of contact shows the warning and deals no damage yet.
            Assert.Contains(Warning, Run(1));
            Assert.Equal(max, player.GetHealth());
            // One full interval after contact: 2 stacks x 5 damage.
            Assert.DoesNotContain(Warning, Run(13));
            Assert.Equal(max - 10f, player.GetHealth(), 2);
        }

        [Fact]
        public void SilverContactSparesHumansAndFollowsItsListWhenChanged()
        {
            Set(Plugin.Instance.Settings.SilverContactInterval, 0.25f);
            Player player = AtNight(false);
            // A human carrying silver gets neither a warning nor a burn.
            Carry(player, "Silver");
            Assert.DoesNotContain(Warning, Run(14));
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            // The same player, still carrying the silver, becomes a vampire.
            player = AtNight(true);
            // With the contact list set to Resin alone, the carried silver no longer counts.
            Set(Plugin.Instance.Settings.SilverContactItems, "Resin");
            Assert.DoesNotContain(Warning, Run(14));
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            // Adding Silver back brings the warning and one 5-point stack.
            Set(Plugin.Instance.Settings.SilverContactItems, "Resin, Silver");
            Assert.Contains(Warning, Run(14));
            Assert.Equal(player.GetMaxHealth() - 5f, player.GetHealth(), 2);
        }

        [Fact]
        public void DefaultSpiritRuleMultipliesTheWholeHitOnAVampire()
        {
            ConfigEntry<SpiritRule> rule = Plugin.Instance.Settings.SpiritDamageRule;
            // WholeHit is checked as the default value before the test sets it explicitly.
            Assert.Equal(SpiritRule.WholeHit, (SpiritRule)rule.DefaultValue);
            Set(rule, SpiritRule.WholeHit);
            // A human takes the plain sum 4 + 2 = 6.
            Assert.Equal(6f, Lost(AtNight(false), 4f, 2f), 2);
            Player vampire = AtNight(true);
            // Multiplier 2: the slash and spirit parts both double.
            Assert.Equal(12f, Lost(vampire, 4f, 2f), 2);
            // With no spirit part the hit stays at 4, so the multiplier applies only to hits that
            // carry spirit.
            Assert.Equal(4f, Lost(vampire, 4f, 0f), 2);
            Set(rule, SpiritRule.SpiritOnly);
            // SpiritOnly doubles just the spirit part: 4 + 2 × 2 = 8.
            Assert.Equal(8f, Lost(vampire, 4f, 2f), 2);
        }

        [Fact]
        public void WeaknessMultiplierStaysWithinOneToHundred()
        {
            // 250 is capped to 100.
            Assert.Equal(100f, VampireDamageRules.Scale(true, false, SpiritRule.WholeHit, 250f).Whole);
            // Multipliers below 1, NaN and positive infinity all leave the hit unchanged rather
            // than being clamped.
            foreach (float low in new[] { 0.5f, float.NaN, float.PositiveInfinity })
                Assert.True(VampireDamageRules.Scale(true, true, SpiritRule.WholeHit, low).IsIdentity);
            Assert.Equal(100f, VampireDamageRules.Scale(false, true, SpiritRule.SpiritOnly, 1e6f).Spirit);
            // With both flags false, even a valid 5 changes nothing.
            Assert.True(VampireDamageRules.Scale(false, false, SpiritRule.WholeHit, 5f).IsIdentity);
        }

        [Fact]
        public void SilverSwordAndArrowHitAVampireTwiceAsHardWhileListed()
        {
            Player player = AtNight(true);
            float rate = Game.m_enemyDamageRate;
            _undo.Add(() => Game.m_enemyDamageRate = rate);
            // Enemy damage is cut to 0.1 of normal for the sword swings; the undo puts the
            // previous rate back.
            Game.m_enemyDamageRate = 0.1f;
            Vector3 ahead = player.transform.forward;
            // The Ulv stands 1.5 units ahead, facing the player. Its AI is off, so it swings only
            // when StartAttack is called.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Ulv"),
                player.transform.position + ahead * 1.5f, Quaternion.LookRotation(-ahead));
            _undo.Add(() => { ZNetScene.instance.Destroy(go); Engine.Step(1); });
            Humanoid ulv = go.GetComponent<Humanoid>();
            go.GetComponent<BaseAI>().enabled = false;
            ulv.GetInventory().AddItem(ZNetScene.instance.GetPrefab("SwordSilver"), 1);
            ulv.EquipItem(ulv.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "SwordSilver"));
            Engine.Step(1);
            // Each swing refills health, re-aims the Ulv, runs 45 frames and returns the health
            // lost.
            float Swing()
            {
                player.SetHealth(player.GetMaxHealth());
                ulv.SetLookDir(-ahead);
                Assert.True(ulv.StartAttack(player, false));
                Run(45);
                return player.GetMaxHealth() - player.GetHealth();
            }
            // While SwordSilver is on the silver list, the hit does 15.
            Assert.Equal(15f, Swing(), 2);
            // A silver arrow (ammunition) doubles a shot's 5 slash the same way.
            player.SetHealth(player.GetMaxHealth());
            var arrow = new GameObject("arrow").AddComponent<Projectile>();
            // The projectile starts 3 units from the player's centre on the side opposite ahead
            // and flies along ahead at 30, so its path meets the player.
            arrow.transform.position = player.GetCenterPoint() - ahead * 3f;
            GameObject arrows = ZNetScene.instance.GetPrefab("ArrowSilver");
            // The ammo is a clone of ArrowSilver's item data with its drop prefab set, so the shot
            // carries the ArrowSilver item.
            ItemDrop.ItemData ammo = arrows.GetComponent<ItemDrop>().m_itemData.Clone();
            ammo.m_dropPrefab = arrows;
            arrow.Setup(null, ahead * 30f, -1f, new HitData { m_damage = new HitData.DamageTypes { m_slash = 5f } }, null, ammo);
            Run(10);
            Assert.Equal(10f, player.GetMaxHealth() - player.GetHealth(), 2);
            Set(Plugin.Instance.Settings.SilverItems, "KnifeSilver");
            // With only KnifeSilver listed, the same swing does 7.5, half the listed value.
            Assert.Equal(7.5f, Swing(), 2);
        }

        [Fact]
        public void UnarmedAndBearBonusesScaleThePlayersAttackDamage()
        {
            Player player = AtNight(false);
            // Each hit draws the same skill factor; afterwards the engine's generator goes on from a fresh seed.
            int next = UnityEngine.Random.Range(1, int.MaxValue);
            _undo.Add(() => UnityEngine.Random.InitState(next));
            ItemDrop.ItemData unarmed = player.m_unarmedWeapon.m_itemData;
            ItemDrop.ItemData sword = ZNetScene.instance.GetPrefab("SwordSilver").GetComponent<ItemDrop>().m_itemData;
            float Hit(ItemDrop.ItemData weapon)
            {
                Attack attack = weapon.m_shared.m_attack.Clone();
                // The stamina cost is zeroed before Start so the attack is not refused for lack of
                // stamina.
                attack.m_attackStamina = 0f;
                Assert.True(attack.Start(player, player.GetComponent<Rigidbody>(), null, weapon));
                var hit = new HitData { m_damage = weapon.GetDamage() };
                // Reseeding with 7 right before ModifyDamage makes every call draw the same random
                // factor, so results differ only by the bonuses.
                UnityEngine.Random.InitState(7);
                attack.ModifyDamage(hit);
                return hit.GetTotalDamage();
            }
            // Human baselines for a fist and for the silver sword.
            float fist = Hit(unarmed), blade = Hit(sword);
            player = AtNight(true);
            Skills.VampirismSkill.SetLevel(player, 50f);
            // Default maximum 5 at level 100: level 50 gives 3.
            Assert.Equal(fist * 3f, Hit(unarmed), 2);
            // The sword is unchanged by the skill level, which raises unarmed hits only.
            Assert.Equal(blade, Hit(sword), 2);
            // Ten Bear jars: 10 x 0.05, halved outside blood rage, is 25 % more on any weapon.
            VampireController.Local.State.Essences = BloodEssenceProgression.Read(new Dictionary<string, int> { ["Bear"] = 10 });
            VampireController.Local.SaveState();
            // The two bonuses multiply: 3 × 1.25 = 3.75.
            Assert.Equal(fist * 3.75f, Hit(unarmed), 2);
            Assert.Equal(blade * 1.25f, Hit(sword), 2);
        }
    }
}
