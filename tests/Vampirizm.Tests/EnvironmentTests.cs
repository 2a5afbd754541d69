/*
 * Checks how sunlight, slime protection and cold act on the local vampire by stepping real frames
 * and reading health, status effects and shown messages. Outdoors builds each scene: it pins the
 * burn settings, forces the weather and the biome, sets the time of day, and registers an undo
 * that restores everything it changed. Run steps frames and captures the messages, and Tick gives
 * the expected damage of one burn. Each frame is 0.02 s, so frame counts translate directly into
 * the 0.1 s warning and the 0.5 s burn interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Effects;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Sunlight, slime protection and cold on the local vampire, through the player's own frames.</summary>
    public class EnvironmentTests : UndoingTests
    {
        /// <summary>
        /// The message shown when the sun starts to burn, matched in several tests.
        /// </summary>
        private const string Warning = "The sun burns your skin!";
        /// <summary>
        /// The local vampire at full health, outdoors in Meadows at the day fraction in the given
        /// weather, with a 0.1 s warning, 0.5 s ticks and no blood drain or regeneration (health shows only burns).
        /// </summary>
        private Player Outdoors(float fraction, EnvSetup weather = null, Heightmap.Biome biome = Heightmap.Biome.Meadows)
        {
            // The undo below restores the time, weather, biome lookup and essences saved here,
            // heals the player, and strips slime, wet, cold and freezing.
            VampireController vampire = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            var settings = Plugin.Instance.Settings;
            Set(settings.SunWarning, 0.1f);
            Set(settings.SunInterval, 0.5f);
            Set(settings.RegenPerBlood, 0f);
            Set(settings.DrainPerMinute, 0f);
            double time = ZNet.instance.GetTimeSeconds();
            EnvSetup env = EnvMan.instance.m_currentEnv;
            var biomeAt = WorldGenerator.instance.m_biomeAt;
            BloodEssenceProgression essences = vampire.State.Essences;
            _undo.Add(() =>
            {
                ZNet.instance.SetNetTime(time);
                EnvMan.instance.m_currentEnv = env;
                WorldGenerator.instance.m_biomeAt = biomeAt;
                vampire.State.Essences = essences;
                vampire.SaveState();
                player.SetHealth(player.GetMaxHealth());
                SlimeProtection.Remove(player);
                foreach (int effect in new[] { SEMan.s_statusEffectWet, SEMan.s_statusEffectCold, SEMan.s_statusEffectFreezing })
                    player.GetSEMan().RemoveStatusEffect(effect, true);
                Engine.Step(1);
            });
            EnvMan.instance.m_currentEnv = weather ?? new EnvSetup();
            // Every coordinate reports the chosen biome, so position does not change the result.
            WorldGenerator.instance.m_biomeAt = (x, z) => biome;
            // One frame at midnight lets the weather flags settle and ends any earlier exposure.
            long day = EnvMan.instance.m_dayLengthSec;
            // The start of the next day: with a 1200 s day and time 3000, midnight is 3600, and a
            // fraction of 0.5 then gives 4200.
            double midnight = (Math.Floor(time / day) + 1) * day;
            ZNet.instance.SetNetTime(midnight);
            Engine.Step(1);
            // Wet from an earlier rain outlasts the weather that gave it.
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            ZNet.instance.SetNetTime(midnight + fraction * day);
            // Health is refilled after the time jump, so any later loss comes from the sun.
            player.SetHealth(player.GetMaxHealth());
            return player;
        }

        /// <summary>Steps the frames and returns what the game showed.</summary>
        private static string Run(int frames) => TestGame.Shown(() => Engine.Step(frames));

        /// <summary>
        /// The expected damage of one burn: 2 plus 2 % of maximum health, so 4 at a maximum of 100.
        /// </summary>
        private static float Tick(Player player) => 2f + 0.02f * player.GetMaxHealth();

        [Fact]
        public void BurningDaylightWarnsThenBurnsEachInterval()
        {
            Player player = Outdoors(0.5f);
            float max = player.GetMaxHealth();
            Assert.Contains(Warning, Run(1));
            // The warning frame does no damage.
            Assert.Equal(max, player.GetHealth());
            // The first burn after the 0.1 s warning, the next one 0.5 s later.
            Assert.DoesNotContain(Warning, Run(10));
            Assert.Equal(max - Tick(player), player.GetHealth(), 2);
            // 25 more frames are 0.5 s, one interval, so a second burn lands.
            Run(25);
            Assert.Equal(max - 2f * Tick(player), player.GetHealth(), 2);
        }

        [Fact]
        public void SunBurnsLessInRainAndAshlandsAndWithUlvEssenceAndNotInSwampOrThunder()
        {
            // The health lost over ten frames, which is one burn.
            float Burn(Player player)
            {
                float before = player.GetHealth();
                Run(10);
                return before - player.GetHealth();
            }
            Player p = Outdoors(0.5f);
            float full = Tick(p);
            Assert.Equal(full, Burn(p), 2);
            // Rain and the Ash Lands each halve the burn, while a thunderstorm or the Swamp blocks
            // it entirely.
            Assert.Equal(full * 0.5f, Burn(Outdoors(0.5f, new EnvSetup { m_name = "Rain", m_isWet = true })), 2);
            Assert.Equal(full * 0.5f, Burn(Outdoors(0.5f, null, Heightmap.Biome.AshLands)), 2);
            Assert.Equal(0f, Burn(Outdoors(0.5f, new EnvSetup { m_name = "ThunderStorm", m_isWet = true })));
            Assert.Equal(0f, Burn(Outdoors(0.5f, null, Heightmap.Biome.Swamp)));
            p = Outdoors(0.5f);
            // Ten Ulv jars: 10 x 0.02, halved outside blood rage, is 10 % less.
            VampireController.Local.State.Essences = BloodEssenceProgression.Read(new Dictionary<string, int> { ["Ulv"] = 10 });
            VampireController.Local.SaveState();
            // 10 × 0.02 = 0.2, halved to 0.1, so nine tenths of a full burn remain.
            Assert.Equal(full * 0.9f, Burn(p), 2);
        }

        [Fact]
        public void SunSparesTheVampireUnderARoofIndoorsAtTwilightAtNightAndJustAfterADuskWake()
        {
            void Spared(Player player, string where)
            {
                // Fifteen frames are 0.3 s, long enough for the warning and a first burn if the
                // sun counted.
                string shown = Run(15);
                Assert.False(shown.Contains(Warning), where);
                Assert.True(player.GetHealth() == player.GetMaxHealth(), where);
            }
            Player p = TestGame.Start();
            var roof = new GameObject("Roof");
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 4f);
            // A 4 × 4 slab 4 m above the starting point acts as the roof.
            roof.transform.position = p.transform.position + Vector3.up * 4f;
            try { Spared(Outdoors(0.5f), "roof"); }
            finally { UnityEngine.Object.DestroyImmediate(roof); }
            Vector3 ground = p.transform.position;
            // Raised 4000 m above the ground, the player counts as being in an interior.
            p.transform.position = ground + Vector3.up * 4000f;
            try { Spared(Outdoors(0.5f), "interior"); }
            finally { p.transform.position = ground; p.GetComponent<Rigidbody>().linearVelocity = Vector3.zero; }
            // 0.27 of the day is twilight and 0.9 is night, and neither burns.
            Spared(Outdoors(0.27f), "twilight");
            Spared(Outdoors(0.9f), "night");
            // A client waking at dusk waits for the server's time before the sun counts.
            p = Outdoors(0.6f);
            double woke = p.m_wakeupTime;
            // As a client, which m_isServer false selects, a wake-up at this moment makes the sun
            // wait for the server's time; the server flag and wake time are restored afterwards.
            ZNet.instance.m_isServer = false;
            try { p.m_wakeupTime = ZNet.instance.GetTimeSeconds(); Spared(p, "dusk wake"); }
            finally { ZNet.instance.m_isServer = true; p.m_wakeupTime = woke; }
        }

        [Fact]
        public void OozeSlimeBlocksTheSunUntilThePlayerGetsWet()
        {
            Player player = Outdoors(0.5f);
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ZNetScene.instance.GetPrefab("Ooze"), 2);
            // Up to 99 Ooze are removed on undo, which covers what this test added.
            _undo.Add(() => inventory.RemoveItem("$item_ooze", 99));
            int ooze = inventory.CountItems("$item_ooze");
            Assert.Contains("Slime protects you from the sun.", Use(player, "Ooze"));
            // Applying the slime uses up one Ooze.
            Assert.Equal(ooze - 1, inventory.CountItems("$item_ooze"));
            // Ooze gives 600 s of protection.
            Assert.Equal(600f, player.GetSEMan().GetStatusEffect(SlimeProtection.EffectHash).m_ttl);
            string shown = Run(20);
            // Twenty dry frames at noon bring neither a warning nor damage.
            Assert.DoesNotContain(Warning, shown);
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());
            // Rain makes the player wet, which washes the slime off within the next 20 frames, and
            // the sun then warns and burns.
            EnvMan.instance.m_currentEnv = new EnvSetup { m_name = "Rain", m_isWet = true };
            shown = Run(20);
            Assert.Contains("Water washed the slime off.", shown);
            Assert.Contains(Warning, shown);
            Assert.False(SlimeProtection.IsActive(player));
            Assert.True(player.GetHealth() < player.GetMaxHealth());
        }

        [Fact]
        public void SlimeIsRefusedWhileActiveOrWetAndGuckGivesHalfTheTime()
        {
            // At night the sun cannot interfere with the slime checks.
            Player player = Outdoors(0.9f);
            Inventory inventory = player.GetInventory();
            inventory.AddItem(ZNetScene.instance.GetPrefab("Ooze"), 1);
            inventory.AddItem(ZNetScene.instance.GetPrefab("Guck"), 1);
            _undo.Add(() => { inventory.RemoveItem("$item_ooze", 99); inventory.RemoveItem("$item_guck", 99); });
            Use(player, "Guck");
            // Guck gives 300 s, half of Ooze's 600.
            Assert.Equal(300f, player.GetSEMan().GetStatusEffect(SlimeProtection.EffectHash).m_ttl);
            Assert.Contains("Slime is already protecting you", Use(player, "Ooze"));
            SlimeProtection.Remove(player);
            // With the slime removed, a wet player is the only reason left for the refusal that
            // follows.
            player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
            Assert.Contains("Slime will not stick to wet skin.", Use(player, "Ooze"));
            // Neither refusal used up the Ooze.
            Assert.Equal(1, inventory.CountItems("$item_ooze"));
            Assert.False(SlimeProtection.IsActive(player));
        }

        /// <summary>Uses the inventory item as the inventory screen does and returns what the game showed.</summary>
        private static string Use(Player player, string prefab)
        {
            Inventory inventory = player.GetInventory();
            // Picks the first item whose drop prefab has the given name.
            return TestGame.Shown(() => player.UseItem(inventory, inventory.GetAllItems().Find(i => i.m_dropPrefab.name == prefab), true));
        }

        [Fact]
        public void ActiveVampireGetsNoColdOrFreezing()
        {
            // A snowy night is both cold and freezing.
            Player player = Outdoors(0.9f, new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true });
            SEMan effects = player.GetSEMan();
            Run(2);
            // After two frames an active vampire has neither the cold nor the freezing effect.
            Assert.False(effects.HaveStatusEffect(SEMan.s_statusEffectFreezing) || effects.HaveStatusEffect(SEMan.s_statusEffectCold));
            // The weather's own flags are put back after the player's update.
            Assert.True(EnvMan.IsFreezing() && EnvMan.IsCold());
            // As a human, the same weather gives freezing within two frames.
            TestGame.Human();
            Run(2);
            Assert.True(effects.HaveStatusEffect(SEMan.s_statusEffectFreezing));
        }
    }
}
