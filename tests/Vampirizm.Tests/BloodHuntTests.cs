/*
 * Tests blood hunts from the altar menu through to the claim: opening and closing the menu, paying
 * blood to start a hunt, the refusals, the night hunt with fleeing targets, and claiming rewards
 * after a world reload. Run prepares each test with a vampire holding blood at Home, a Black
 * Forest band faked through WorldGenerator.m_biomeAt and an altar. In finally it restores the
 * biome function and removes every hunt trace, then sets the time back to day. StartHunt presses
 * the menu's Start button, and BeginHunt also walks to the site at night and waits until the hunt
 * is Active. SetDayFraction only ever moves the network time forward.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Vampirizm.Building;
using Vampirizm.Core;
using Vampirizm.Hunts;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodHuntTests
    {
        /// <summary>
        /// The player's start position; Run places the altar 2 m ahead of it.
        /// </summary>
        private static readonly Vector3 Home = new Vector3(0f, 35f, 0f);
        /// <summary>
        /// Custom data key that holds the client hunt profile. The tests read it and Run removes
        /// it.
        /// </summary>
        private const string ProfileKey = "vampirizm_blood_hunts_1";

        [Fact]
        public void UseOnAltarOpensHuntMenuThatEscapeRangeAndConsoleClose()
        {
            Run(p =>
            {
                Use(p);
                Assert.True(BloodHuntMenu.IsOpen);
                // An untried Bear hunt shows zero statistics, and the Sea Serpent hunt has no
                // entry at all.
                Assert.Contains("Hunt the Bear\nBest 0 · Last 0 · Attempts 0", Texts());
                Assert.DoesNotContain(Texts(), t => t.StartsWith("Hunt the Sea Serpent"));
                Assert.Contains("Hunt costs 50 blood points", Texts());
                // Escape closes the hunt menu without opening the game menu.
                Press(KeyCode.Escape);
                Assert.False(BloodHuntMenu.IsOpen);
                Assert.False(Menu.IsVisible());
                Use(p);
                // Standing 5 m behind Home puts the player 7 m from the altar, and that distance
                // closes the menu.
                p.transform.position = Home + Vector3.back * 5f;
                Engine.Step(2);
                Assert.False(BloodHuntMenu.IsOpen);
                Use(p);
                // The first F5 closes the hunt menu, and after a second F5 the console is still
                // not visible.
                Press(KeyCode.F5);
                Assert.False(BloodHuntMenu.IsOpen);
                Press(KeyCode.F5);
                Assert.False(global::Console.IsVisible());
            });
        }

        [Fact]
        public void StartHuntPaysBloodAndAssignsMarkedSiteThatAsksForNightByDay()
        {
            Run(p =>
            {
                float blood = VampireController.Local.State.Blood;
                Assert.Contains("Hunting ground marked on the map", StartHunt(p));
                HuntSnapshot hunt = BloodHuntClient.Current;
                Assert.Equal(HuntPhase.Assigned, hunt.Phase);
                // The 50-point cost is checked with a small tolerance, because blood can drift a
                // little during the stepped frames.
                Assert.InRange(blood - VampireController.Local.State.Blood, 49.9f, 50.5f);
                // The hunt id is saved in the profile, which lets the hunt survive a reload.
                Assert.Contains(hunt.Id, p.m_customData[ProfileKey]);
                // Two pins mark the site centre: one named after the hunt and one event area.
                Assert.Contains(Minimap.instance.m_pins, pin => pin.m_name == "Hunt the Bear" && pin.m_pos == hunt.Center);
                Assert.Contains(Minimap.instance.m_pins, pin => pin.m_type == Minimap.PinType.EventArea && pin.m_pos == hunt.Center);
                // At midday, reaching the centre shows the night prompt and the hunt stays
                // Assigned.
                SetDayFraction(0.5);
                Assert.Contains("Return at night to begin the hunt", TestGame.Shown(() => { p.transform.position = hunt.Center; Engine.Step(2); }));
                Assert.Equal(HuntPhase.Assigned, BloodHuntClient.Current.Phase);
            });
        }

        [Fact]
        public void StartHuntRefusalsLeaveBloodAndNoHunt()
        {
            Run(p =>
            {
                VampireController controller = VampireController.Local;
                // Spending Blood - 40 leaves 40 points, below the 50 the hunt costs.
                controller.SpendBlood(controller.State.Blood - 40f);
                Assert.Contains("You need 50 blood points to begin this hunt", StartHunt(p));
                controller.AddBlood(100f);
                float blood = controller.State.Blood;
                // With every point set to Meadows, the site search finds no Black Forest.
                WorldGenerator.instance.m_biomeAt = (x, z) => Heightmap.Biome.Meadows;
                Assert.Contains("No suitable hunting ground found", StartHunt(p));
                // An immediate second attempt runs into the retry cooldown before anything else is
                // checked.
                Assert.Contains("Wait a moment before trying again", StartHunt(p));
                // The setting is shared with later tests, so finally always turns it back on.
                Plugin.Instance.Settings.BloodHuntsEnabled.Value = false;
                try { Assert.Contains("The server has disabled new blood hunts", StartHunt(p)); }
                finally { Plugin.Instance.Settings.BloodHuntsEnabled.Value = true; }
                Assert.Null(BloodHuntClient.Current);
                // None of the refused attempts took blood; the 0.5 margin only covers drift over
                // the frames.
                Assert.InRange(controller.State.Blood, blood - 0.5f, blood);
            });
        }

        [Fact]
        public void NightHuntSpawnsFleeingTargetsThatLeaveTracksFightBackAndHoldTheNight()
        {
            Run(p =>
            {
                HuntSnapshot hunt = BeginHunt(p);
                BloodHuntMovement[] targets = Targets();
                Assert.Equal(5, targets.Length);
                // Each target fights with claws of its own, not with a share of one inventory.
                Assert.All(targets, t => Assert.Single(t.GetComponent<Humanoid>().GetInventory().GetAllItems()));
                Vector3[] spawns = targets.Select(t => t.transform.position).ToArray();
                // After 250 frames every target is more than 10 m further from the centre than
                // where it spawned.
                Engine.Step(250);
                for (int i = 0; i < targets.Length; i++)
                    Assert.True(Utils.DistanceXZ(targets[i].transform.position, hunt.Center) > Utils.DistanceXZ(spawns[i], hunt.Center) + 10f);
                Assert.True(GameObject.Find("Vampirizm blood tracks").GetComponent<ParticleSystem>().particleCount > 0);
                Assert.NotNull(p.GetSEMan().GetStatusEffect("VampirizmBloodHunt".GetStableHashCode()));
                // The hunt holds the night: the morning is pushed back and sleep cannot skip it.
                SetDayFraction(0.13);
                EnvMan.instance.SkipToMorning();
                Engine.Step(60);
                Assert.False(EnvMan.instance.IsTimeSkipping());
                Assert.InRange(EnvMan.instance.GetDayFraction(), 0f, 0.12f);
                // A hit target turns on its attacker.
                Character target = targets[0].GetComponent<Character>();
                // The player stands 3 m behind the target, and a 5-point hit is meant to provoke
                // the target rather than kill it.
                p.transform.position = target.transform.position + Vector3.back * 3f;
                Hit(target, p, 5f);
                Engine.Step(5);
                Assert.Same(p, target.GetComponent<MonsterAI>().GetTargetCreature());
            });
        }

        [Fact]
        public void KillsFinishTheHuntWithTrophiesAndClaimRecordsItAfterAWorldReload()
        {
            Run(p =>
            {
                HuntSnapshot hunt = BeginHunt(p);
                // The world is stopped and started again, and p is replaced by the newly spawned
                // local player, to show that the hunt persists.
                ValheimGame.StopWorld(true);
                ValheimGame.StartWorld();
                p = ValheimGame.SpawnLocalPlayer();
                p.transform.position = hunt.Center;
                Engine.Step(10);
                Assert.True(BloodHuntServer.HoldsNight);
                Assert.Equal(hunt.Id, BloodHuntClient.Current.Id);
                Assert.Equal(HuntPhase.Active, BloodHuntClient.Current.Phase);
                BloodHuntMovement[] targets = Targets();
                Assert.Equal(5, targets.Length);
                // Lethal damage on all five targets ends the hunt with five kills.
                foreach (BloodHuntMovement target in targets) Hit(target.GetComponent<Character>(), p, 100000f);
                Engine.Step(60);
                Assert.Equal(HuntPhase.Finished, BloodHuntClient.Current.Phase);
                Assert.Equal(5, BloodHuntClient.Current.Kills);
                Assert.Equal(5, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("TrophyBjorn")));
                // The inventory screen is opened because the claim button is found in the custom
                // GUI while it is shown.
                InventoryGui.instance.Show();
                Engine.Step(2);
                Button claim = Buttons().Single(b => b.GetComponentInChildren<Text>().text == "Claim blood essence (5)");
                string output = TestGame.Shown(() => { claim.OnSubmit(null); Engine.Step(100); });
                InventoryGui.instance.Hide();
                Assert.Contains("Blood hunt rewards claimed", output);
                Assert.Equal(5, p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == "VampirizmBloodEssenceBear").Sum(i => i.m_stack));
                HuntResult result = BloodHuntClient.Profile.Results[0];
                // One attempt with five kills gives Best 5 and Last 5, and the claim unlocks one
                // more hunt.
                Assert.Equal((5, 5, 1, 1), (result.Best, result.Last, result.Attempts, BloodHuntClient.Profile.Unlocked));
                Assert.Null(BloodHuntClient.Current);
                Assert.Contains("\"Unlocked\":1", p.m_customData[ProfileKey]);
                // Once the claim is made, the server no longer holds the night.
                Assert.False(BloodHuntServer.HoldsNight);
            });
        }

        // ---- helpers ----

        /// <summary>A vampire with blood at the start temple, a blood altar two metres ahead and a
        /// Black Forest east of the temple; every hunt trace is removed afterwards.</summary>
        private static void Run(Action<Player> test)
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            player.transform.position = Home;
            controller.AddBlood(100f);
            // The original biome function is kept so finally can restore it.
            Func<float, float, Heightmap.Biome> biomes = WorldGenerator.instance.m_biomeAt;
            // The forest band is x between 150 and 450 with |z| under 150: (300, 0) is Black
            // Forest and (100, 0) is Meadows.
            WorldGenerator.instance.m_biomeAt = (x, z) => x > 150f && x < 450f && Mathf.Abs(z) < 150f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Meadows;
            GameObject altar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("blood_altar"), Home + Vector3.forward * 2f, Quaternion.identity);
            Engine.Step(2);
            try { test(player); }
            finally
            {
                // These null checks keep the cleanup from throwing when a test fails partway
                // through, for example during a world reload.
                if (WorldGenerator.instance != null) WorldGenerator.instance.m_biomeAt = biomes;
                if (altar != null) ZNetScene.instance.Destroy(altar);
                InventoryGui.instance.Hide();
                BloodHuntMenu.Close();
                // ZDOs carrying the attempt key or the ledger key are destroyed, so the next test
                // starts with no recorded hunt on the server.
                int attempt = BloodHuntServer.AttemptKey.GetStableHashCode(), ledger = "vampirizm_hunts_1".GetStableHashCode();
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, attempt).Concat(ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ledger)))
                    ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetZDO(id));
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (drop.name.StartsWith("TrophyBjorn")) ZNetScene.instance.Destroy(drop.gameObject);
                BloodHuntServer.Reset();
                Player.m_localPlayer.m_customData.Remove(ProfileKey);
                Player.m_localPlayer.GetInventory().RemoveItem("$item_vampirizm_blood_essence_bear", 99);
                BloodHuntClient.Reset();
                Player.m_localPlayer.transform.position = Home;
                // The clock is set to a daytime fraction so the next test does not start during a
                // held night.
                SetDayFraction(0.3);
                Engine.Step(3);
            }
        }

        private static HuntSnapshot BeginHunt(Player p)
        {
            // BeginHunt assumes the start succeeds; Current is read right after.
            StartHunt(p);
            HuntSnapshot hunt = BloodHuntClient.Current;
            p.transform.position = hunt.Center;
            // 0.9 is a fraction the hunt accepts as night, and 60 frames let the targets spawn and
            // the phase turn Active.
            SetDayFraction(0.9);
            Engine.Step(60);
            Assert.Equal(HuntPhase.Active, BloodHuntClient.Current.Phase);
            return BloodHuntClient.Current;
        }

        private static void Use(Player p)
        {
            p.transform.position = Home;
            BloodAltarInteraction altar = UnityEngine.Object.FindObjectsByType<BloodAltarInteraction>(FindObjectsSortMode.None).First();
            // Aims at a point just above the altar's base, and one frame lets the hover target
            // update before Use is pressed.
            p.SetLookDir(altar.transform.position + Vector3.up * 0.012f - p.GetEyePoint());
            Engine.Step(1);
            ZInput.SetButton("Use", true);
            Engine.Step(2);
            ZInput.SetButton("Use", false);
        }

        private static string StartHunt(Player p)
        {
            // Use is pressed only when the menu is closed, so a menu that is already open is used
            // as it is.
            if (!BloodHuntMenu.IsOpen) Use(p);
            // Single requires exactly one Start button and throws otherwise.
            Button start = Buttons().Single(b => b.GetComponentInChildren<Text>().text == "Start hunt");
            return TestGame.Shown(() => { start.OnSubmit(null); Engine.Step(3); });
        }

        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step(1);
            Input.SetKey(key, false);
            Engine.Step(1);
        }

        private static void Hit(Character target, Player attacker, float damage)
        {
            var hit = new HitData { m_point = target.GetCenterPoint() };
            hit.m_damage.m_blunt = damage;
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static void SetDayFraction(double fraction)
        {
            double length = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            // Jumps to the given fraction of the next day. With a day length of 1800 and now at
            // 4000: floor(4000/1800) = 2, then (2 + 1 + 0.5) × 1800 = 6300.
            ZNet.instance.SetNetTime((Math.Floor(now / length) + 1 + fraction) * length);
        }

        private static BloodHuntMovement[] Targets() => UnityEngine.Object.FindObjectsByType<BloodHuntMovement>(FindObjectsSortMode.None);
        /// <summary>
        /// Buttons and texts are searched only on Jotunn's front GUI layer, where the hunt menu and
        /// claim button are.
        /// </summary>
        private static Button[] Buttons() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Button>();
        private static string[] Texts() => Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

    }
}
