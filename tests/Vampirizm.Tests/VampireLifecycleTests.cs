/*
 * Covers a character's vampire life from start to end: conversion and cure through the public API,
 * and saving and loading the state through profiles and player packages. It also checks migrating
 * older entries, protecting corrupt or newer ones, the Vampirism skill and its unlocks, the two
 * language tables, and what other clients see. Several tests load a player from a throwaway body
 * through LoadEntry. Each test ends with ClearProgress, because sacrifices and essences outlive a
 * cure and would leak into later tests.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;
using Vampirizm.Persistence;
using Vampirizm.Skills;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Becoming and staying a vampire: the API, save and load, the skill, the tables and the networked look.</summary>
    public class VampireLifecycleTests
    {
        [Fact]
        public void ApiConvertsAndCuresOnlyTheLocalPlayerOfALoadedPlugin()
        {
            VampireController controller = TestGame.Human();
            Player player = Player.m_localPlayer;
            Player other = OtherPlayer();
            // The non-public Instance setter is used to blank the plugin, so the API can be seen
            // refusing when no plugin is loaded.
            PropertyInfo instance = typeof(Plugin).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static)!;
            Plugin plugin = Plugin.Instance;
            try
            {
                // The API refuses null and any player other than the local one.
                Assert.False(VampireApi.TryConvertToVampire(null));
                Assert.False(VampireApi.TryConvertToVampire(other));
                instance.SetValue(null, null);
                Assert.False(VampireApi.TryConvertToVampire(player));
                instance.SetValue(null, plugin);
                Assert.False(controller.State.IsVampire);

                // A fresh conversion starts blood at InitialBloodFraction of the capacity at skill
                // 1.
                Assert.True(VampireApi.TryConvertToVampire(player));
                float capacity = plugin.Settings.Capacity(1f);
                Assert.Equal(capacity * plugin.Settings.InitialBloodFraction.Value, controller.State.Blood, 3);
                Assert.Contains($"Vampire: blood {controller.State.Blood:0.##}/{capacity:0.##}, skill 1.", TestGame.Console("vampirizm status", 0));
                Assert.True(player.HaveUniqueKey("become_vampire"));
                // Converting twice fails, and so does curing someone else or curing twice.
                Assert.False(VampireApi.TryConvertToVampire(player));
                Assert.False(VampireApi.TryCure(other));
                Assert.True(VampireApi.TryCure(player));
                Assert.False(controller.State.IsVampire);
                Assert.False(VampireApi.TryCure(player));
            }
            finally { instance.SetValue(null, plugin); UnityEngine.Object.DestroyImmediate(other.gameObject); }
        }

        [Fact]
        public void StateIsWrittenOnSaveAndEverySecondAndReadBackOnLoadAfterARelog()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            try
            {
                // Blood, three Serpent drinks and sacrifice data are set up so the reload at the
                // end has something to prove.
                controller.AddBlood(10f);
                for (int i = 0; i < 3; i++) controller.State.Essences.RecordDrink(BloodEssenceKind.Serpent);
                controller.State.Sacrifices = new SacrificeProgression();
                controller.State.Sacrifices.Bonuses["max_health_flat"] = 4f;
                controller.State.Sacrifices.Counts["TrophyBoar"] = 2;
                float blood = controller.State.Blood;
                string sacrifices = Newtonsoft.Json.JsonConvert.SerializeObject(controller.State.Sacrifices);

                // Player.Save's prefix writes the entry; the profile keeps it for the next session.
                Game.instance.SavePlayerProfile(true, true);
                // An entry is the format version 2, a bar, then JSON.
                Assert.StartsWith("2|", player.m_customData[VampireSaveData.Key]);
                Assert.Contains("\"Serpent\":3", player.m_customData[VampireSaveData.Key]);

                // Between saves, the controller's update writes the state once a second.
                controller.AddBlood(5f);
                // The entry is removed before the frames run, so any entry found afterwards was
                // written by the per-second update.
                player.m_customData.Remove(VampireSaveData.Key);
                Engine.Step(55);
                // The JSON starts after the two-character "2|" prefix. The lower bound allows for
                // the blood drained since the five were added.
                float written = Newtonsoft.Json.Linq.JObject.Parse(player.m_customData[VampireSaveData.Key].Substring(2)).Value<float>("Blood");
                Assert.InRange(written, blood + 4.5f, controller.State.Blood + 0.1f);

                // The Bear drink and the cure come after the save. A reload that shows the saved
                // values proves the state came back from the profile.
                controller.State.Essences.RecordDrink(BloodEssenceKind.Bear);
                controller.Cure();
                var profile = new PlayerProfile("Tester");
                Assert.True(profile.Load());
                profile.LoadPlayerData(player);
                Assert.True(controller.State.IsVampire);
                Assert.Equal(blood, controller.State.Blood);
                Assert.Equal(3, controller.State.Essences.Count(BloodEssenceKind.Serpent));
                Assert.Equal(0, controller.State.Essences.Count(BloodEssenceKind.Bear));
                Assert.Equal(sacrifices, Newtonsoft.Json.JsonConvert.SerializeObject(controller.State.Sacrifices));
            }
            finally { ClearProgress(controller); }
        }

        [Fact]
        public void EssenceCountSurvivesASaveRoundTripUnderItsName()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            controller.State.Essences.RecordDrink(BloodEssenceKind.Asksvin);
            controller.State.Essences.RecordDrink(BloodEssenceKind.Asksvin);
            try
            {
                var pkg = new ZPackage();
                // Player.Save runs the plugin's save, which writes the entry that the package then
                // carries.
                player.Save(pkg);
                Assert.Contains("\"Essences\":{\"Asksvin\":2}", player.m_customData[VampireSaveData.Key]);
                controller.Cure();
                player.Load(new ZPackage(pkg.GetArray()));
                Assert.Equal(2, controller.State.Essences.Count(BloodEssenceKind.Asksvin));
                // Only the recorded kind comes back, and every other kind stays at zero.
                foreach (BloodEssenceKind kind in new[] { BloodEssenceKind.Bear, BloodEssenceKind.Serpent, BloodEssenceKind.Ulv, BloodEssenceKind.Berserker, BloodEssenceKind.Moose })
                    Assert.Equal(0, controller.State.Essences.Count(kind));
            }
            finally { ClearProgress(controller); }
        }

        [Fact]
        public void OldEntriesMigrateWhileCorruptOrNewerOnesAreKeptAndChangesRefused()
        {
            VampireController controller = TestGame.Human();
            Player player = Player.m_localPlayer;
            try
            {
                // Version 0 and 1 entries load and are rewritten as version 2. A version 1 entry
                // whose flag is 0 loads as a human with no blood.
                foreach ((string raw, bool vampire, float blood) in new[] { ("0|True|40", true, 40f), ("1|0|12.5", false, 0f), ("1|1|12.5", true, 12.5f) })
                {
                    Assert.DoesNotContain("Vampirism save", LoadEntry(player, raw));
                    Assert.Equal(vampire, controller.State.IsVampire);
                    Assert.Equal(blood, controller.State.Blood);
                    controller.SaveState();
                    Assert.StartsWith("2|", player.m_customData[VampireSaveData.Key]);
                }
                // A newer version, broken JSON, an unreadable flag, a negative version and NaN
                // blood each report their reason.
                foreach ((string raw, string result) in new[] { ("3|{}", "UnsupportedVersion"), ("2|{\"Vampire\":true", "Invalid"),
                    ("1|yes|5", "Invalid"), ("-1|1|5", "Invalid"), ("2|{\"Vampire\":true,\"Blood\":\"NaN\",\"Progression\":{}}", "Invalid") })
                {
                    // Each of these keeps the raw entry untouched and refuses conversion, both
                    // through the controller and through the console.
                    Assert.Contains($"Vampirism save: {result}. Original data preserved; changes disabled for this character.", LoadEntry(player, raw));
                    Assert.False(controller.State.IsVampire);
                    Assert.False(controller.Convert());
                    Assert.Contains("Vampirism data is not ready, protected, or the character is dead.", TestGame.Console("vampirizm convert", 55));
                    Assert.Equal(raw, player.m_customData[VampireSaveData.Key]);
                }
            }
            finally { LoadEntry(player, null); }
            // A character that never converted gets no entry; converting writes one.
            Engine.Step(55);
            // A character that was never converted has no entry, even after frames run.
            Assert.False(player.m_customData.ContainsKey(VampireSaveData.Key));
            Assert.True(controller.Convert());
            Assert.StartsWith("2|{\"Vampire\":true", player.m_customData[VampireSaveData.Key]);
        }

        [Fact]
        public void SkillIsRegisteredSetByCommandRaisedByFeedingAndDrivesCapacityAndUnlocks()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            // The skill is registered as a custom skill with its description token.
            Assert.Contains(global::Skills.s_customSkills, def => def.m_skill == VampirismSkill.Type && def.m_description == "$vampirizm_skill_description");
            Assert.Contains("/110, skill 5.", TestGame.Console("vampirizm level 5", 0));
            Assert.Equal(5f, player.GetSkillLevel(VampirismSkill.Type));
            // At level 5 the dash is refused with its unlock message, and no blood is spent on it.
            Assert.Contains("Dash unlocks at Vampirism level 10.", TestGame.Shown(() => PressDash()));
            Assert.True(controller.State.Blood > 0f && !controller.Dash.Active);

            // Drinking a blood item raises the skill's experience.
            global::Skills.Skill skill = player.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == VampirismSkill.Type)!;
            // Food is cleared first so the stew can be eaten, and eating it must raise the skill's
            // experience or level.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("VampirizmBloodyStew"), 1);
            ItemDrop.ItemData stew = player.GetInventory().GetAllItems().Find(i => i.m_dropPrefab.name == "VampirizmBloodyStew")!;
            player.ClearFood();
            player.UseItem(player.GetInventory(), stew, true);
            Assert.True(skill.m_accumulator > 0f || skill.m_level > 5f);

            Vector3 position = player.transform.position;
            // At level 10 the dash unlocks and starts.
            Assert.Contains("/120, skill 10.", TestGame.Console("vampirizm level 10", 0));
            Assert.DoesNotContain("unlocks", TestGame.Shown(() => PressDash()));
            Assert.True(controller.Dash.Active);
            Engine.Step(30);
            // The dash moves the player, so the old position is put back after it ends.
            player.transform.position = position;
        }

        [Fact]
        public void EnglishAndRussianTablesLocalizeThePluginsMessages()
        {
            TestGame.Vampire();
            try
            {
                // The same command and skill token must come out in Russian and then in English.
                global::Localization.instance.SetLanguage("Russian");
                Assert.Contains("Вампир: кровь", TestGame.Console("vampirizm status", 0));
                Assert.Equal("Вампиризм", global::Localization.instance.Localize("$vampirizm_skill"));
                global::Localization.instance.SetLanguage("English");
                Assert.Contains("Vampire: blood", TestGame.Console("vampirizm status", 0));
                Assert.Equal("Vampirism", global::Localization.instance.Localize("$vampirizm_skill"));
                // The first-evening message must reach the screen fully translated, with no raw
                // token left.
                Assert.DoesNotContain("$vampirizm", TestGame.Shown(() => Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$vampirizm_first_evening")));
            }
            finally { global::Localization.instance.SetLanguage("English"); }
        }

        [Fact]
        public void StateIsPublishedToTheZdoAndTheBodyWearsEyesAndFangsUntilCured()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            ZDO zdo = player.GetComponent<ZNetView>().GetZDO();
            controller.State.Essences.RecordDrink(BloodEssenceKind.Ulv);
            // Fifty-five frames let the state reach the ZDO.
            Assert.Contains("skill 20.", TestGame.Console("vampirizm level 20", 55));
            Assert.True(zdo.GetBool(VampireNetwork.VampireKey, false));
            // The ZDO carries the flag, blood within 0.1, the level and one Ulv essence.
            Assert.InRange(zdo.GetFloat(VampireNetwork.BloodKey, 0f), controller.State.Blood, controller.State.Blood + 0.1f);
            Assert.Equal(20f, zdo.GetFloat(VampireNetwork.LevelKey, 0f));
            Assert.Equal(1, zdo.GetInt("com.syrizo.vampirizm.essence.Ulv", 0));

            // One frame lets the body take the red-eye texture and the fangs child.
            SkinnedMeshRenderer body = player.GetComponent<VisEquipment>().m_bodyModel;
            Engine.Step(1);
            Assert.Equal("VampirizmRedEyes", body.sharedMaterials[0].GetTexture("_MainTex").name);
            Assert.NotNull(Fangs(player));

            // After cure and two frames, the skin texture is back, the fangs are gone and the ZDO
            // shows a human with no essences.
            controller.Cure();
            Engine.Step(2);
            Assert.Equal("body_skin", body.sharedMaterials[0].GetTexture("_MainTex").name);
            Assert.Null(Fangs(player));
            Assert.False(zdo.GetBool(VampireNetwork.VampireKey, true));
            Assert.Equal(0, zdo.GetInt("com.syrizo.vampirizm.essence.Ulv", 0));
            ClearProgress(controller);
        }

        /// <summary>Sacrifices and essences outlive a cure, so the ones a test gave are taken back.</summary>
        private static void ClearProgress(VampireController controller)
        {
            // Fresh progression objects replace whatever a test recorded.
            controller.State.Sacrifices = new SacrificeProgression();
            controller.State.Essences = new BloodEssenceProgression();
        }

        private static Transform Fangs(Player player)
        {
            // Inactive children are searched too, so hidden fangs still count.
            foreach (Transform child in player.GetComponentsInChildren<Transform>(true))
                if (child.name == "VampirizmFangs") return child;
            return null;
        }

        private static void PressDash()
        {
            // The dash button is held for two frames, then released for one.
            ZInput.SetButton("VampirizmDash", true);
            Engine.Step(2);
            ZInput.SetButton("VampirizmDash", false);
            Engine.Step(1);
        }

        /// <summary>A player body that is not the local one (nobody's own character on this client).</summary>
        private static Player OtherPlayer()
        {
            // The extra body stands 50 m away on the ground, so it does not touch the local
            // player.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(50f, ZoneSystem.instance.m_groundHeight, 50f), Quaternion.identity);
            return go.GetComponent<Player>();
        }

        /// <summary>Loads the local player from a saved player whose custom data holds this entry (none for null).</summary>
        private static string LoadEntry(Player player, string raw)
        {
            Player donor = OtherPlayer();
            var pkg = new ZPackage();
            // The entry is set on a throwaway body and saved into a package. The body is destroyed
            // before the local player loads from that package.
            if (raw != null) donor.m_customData[VampireSaveData.Key] = raw;
            donor.Save(pkg);
            UnityEngine.Object.DestroyImmediate(donor.gameObject);
            // The text returned is whatever load showed, such as a save warning.
            return TestGame.Shown(() => player.Load(new ZPackage(pkg.GetArray())));
        }

    }
}
