/*
 * Boots the game with the plugin and checks what start-up leaves behind: the instance, both
 * settings files, and a log with no patch or missing-asset errors. It also drives the console
 * command through its guard, success and refusal replies, and round-trips a setting through the
 * file. Finally it shows that the engine runs the plugin's components each frame, delays their
 * destruction to the frame's end, and drains blood.
 */
using System.IO;
using BepInEx.Configuration;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsWithItsSettingsFilesAndEveryPatch()
        {
            TestGame.Start();
            Assert.NotNull(Plugin.Instance);
            string config = Path.Combine(TestGame.Root, "config");
            Assert.True(File.Exists(Path.Combine(config, Plugin.PluginGuid + ".cfg")));
            Assert.True(File.Exists(Path.Combine(config, Plugin.PluginGuid + ".blood_altar.yaml")));
            // The start log must announce the loaded plugin and contain no patch failure or
            // "Missing" line.
            Assert.Contains("Vampirizm 1.0.0 loaded", TestGame.StartLog);
            Assert.DoesNotContain("Failed to install Harmony patches", TestGame.StartLog);
            Assert.DoesNotContain("Missing", TestGame.StartLog);
        }

        [Fact]
        public void ConsoleCommandRepliesWithTheControllersValues()
        {
            TestGame.Human();
            // With cheats off, the command must refuse until devcommands is entered.
            Terminal.m_cheat = false;
            Assert.Contains("Enable devcommands first.", TestGame.Console("vampirizm status"));
            TestGame.Console("devcommands");
            Assert.Contains("This character is not a vampire.", TestGame.Console("vampirizm"));
            // Converting starts blood at 25.5 of a 102 capacity, a quarter full at skill 1.
            Assert.Contains("Vampire: blood 25.5/102, skill 1.", TestGame.Console("vampirizm convert", 0));
            Assert.Contains("blood 45.5/102", TestGame.Console("vampirizm blood 20", 0));
            // The capacities 102 at skill 1, 110 at 5, 120 at 10 and 160 at 30 all fit 100 + 2 ×
            // level.
            Assert.Contains("/160, skill 30.", TestGame.Console("vampirizm level 30", 0));
            // A negative amount, a level over 100 and an unknown subcommand are all refused with
            // the usage line.
            foreach (string refused in new[] { "vampirizm blood -5", "vampirizm level 101", "vampirizm bite" })
                Assert.Contains("vampirizm status | convert | cure", TestGame.Console(refused, 0));
            Assert.Contains("This character is not a vampire.", TestGame.Console("vampirizm cure"));
            // After cure the local state is human again.
            Assert.False(VampireController.Local.State.IsVampire);
        }

        [Fact]
        public void ConfigEntryIsReadBackFromTheFileTheLoaderWrote()
        {
            TestGame.Start();
            ConfigFile file = Plugin.Instance.Config;
            ConfigEntry<float> fraction = Plugin.Instance.Settings.InitialBloodFraction;
            float before = fraction.Value;
            try
            {
                fraction.Value = 0.5f;
                file.Save();
                // A second ConfigFile over the same path reads the value back from disk, not from
                // the in-memory entry.
                var reread = new VampireConfig(new ConfigFile(file.ConfigFilePath, false));
                Assert.Equal(0.5f, reread.InitialBloodFraction.Value);
            }
            finally { fraction.Value = before; file.Save(); }
        }

        [Fact]
        public void EngineAwakensAndDestroysThePluginsComponentsAtFrameEnd()
        {
            Player player = TestGame.Start();
            GameObject altar = Object.Instantiate(ZNetScene.instance.GetPrefab("blood_altar"), player.transform.position + new Vector3(0f, 0f, 20f), Quaternion.identity);
            var interaction = altar.GetComponent<Building.BloodAltarInteraction>();
            // The altar's interaction registers itself as soon as the object is created.
            Assert.Contains(interaction, Building.BloodAltarInteraction.Instances);
            Object.Destroy(altar);
            // Object.Destroy only takes effect at the end of the frame, so the instance is still
            // registered until a frame runs.
            Assert.Contains(interaction, Building.BloodAltarInteraction.Instances);
            Engine.Step(1);
            Assert.DoesNotContain(interaction, Building.BloodAltarInteraction.Instances);
            Assert.True(altar == null);
        }

        [Fact]
        public void EngineFramesRunTheControllersUpdateAndUpkeepPatches()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            float blood = controller.State.Blood;
            // Update publishes the state once a second; Player.UpdateFood's patch drains blood.
            Engine.Step(100);
            // After 100 frames the vampire flag is on the ZDO and some blood has drained.
            Assert.True(zdo.GetBool(Networking.VampireNetwork.VampireKey, false));
            Assert.True(controller.State.Blood < blood);
        }
    }
}
