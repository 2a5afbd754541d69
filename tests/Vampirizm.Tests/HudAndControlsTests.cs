/*
 * Tests the vampire HUD and the four ability keys by running the game a few frames at a time and
 * checking what the HUD and the controls menu show. Find looks up named UI parts under the HUD or
 * the menu. Ready gives a level-30 vampire whose invisibility is off cooldown. Tap presses a key
 * for a single frame. A test first makes the player human, to check the HUD stays hidden, and only
 * then turns them into a vampire. The rebind test always sets Invisibility back to H, so later
 * tests again see the default keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>The blood bar and ability icons on the game's HUD, and the four ability keys with their controls-menu rows.</summary>
    public class HudAndControlsTests
    {
        /// <summary>
        /// Each name is used three ways: as the button name after "Vampirizm", as the row name
        /// after "VampirizmControl_", and in lower case as the label key, so "BatForm" becomes
        /// "$vampirizm_control_batform".
        /// </summary>
        private static readonly string[] Actions = { "Dash", "Invisibility", "BatForm", "BloodRage" };

        /// <summary>
        /// Looks through the root and all its descendants, inactive ones too, and returns the first
        /// component whose GameObject name matches exactly. It returns null if none match.
        /// </summary>
        private static T Find<T>(Transform root, string name) where T : Component
        {
            foreach (T found in root.GetComponentsInChildren<T>(true))
                if (found.gameObject.name == name) return found;
            return null;
        }

        /// <summary>A level-30 vampire with blood on open ground, invisibility ready.</summary>
        private static VampireController Ready()
        {
            VampireController v = TestGame.Vampire();
            Player p = Player.m_localPlayer;
            v.SetLevel(30f);
            v.AddBlood(100f);
            p.transform.position = new Vector3(0f, 35f, -300f);
            p.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            // Waits up to 30 rounds of 10 frames for the invisibility cooldown from an earlier
            // test to run out. The last single frame lets the HUD catch up with the new level,
            // blood and position.
            for (int i = 0; i < 30 && v.Invisibility.OnCooldown; i++) Engine.Step(10);
            Engine.Step(1);
            return v;
        }

        /// <summary>
        /// The key is held for exactly one frame and then released for one frame, so each call
        /// gives one press. Two calls in a row therefore toggle an ability on and then off.
        /// </summary>
        private static void Tap(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step(1);
            Input.SetKey(key, false);
            Engine.Step(1);
        }

        [Fact]
        public void BloodBarShowsRoundedBloodAndFillAndPulsesWhenLow()
        {
            // A human must not see the bar. The bar is looked up before anyone is a vampire, so
            // the same object has to be reused once the player converts.
            TestGame.Human();
            RectTransform bar = Find<RectTransform>(Hud.instance.transform, "VampirizmBloodBar");
            Engine.Step(1);
            Assert.False(bar.gameObject.activeSelf);
            VampireController v = TestGame.Vampire();
            v.AddBlood(100f);
            // Leaves 50.3 blood, and the label shows 51, so the number is rounded up, not to the
            // nearest whole. The fill height is the blood divided by the capacity.
            v.State.Drain(v.State.Blood - 50.3f);
            Engine.Step(1);
            Assert.True(bar.gameObject.activeSelf);
            Assert.Equal("51", Find<TextMeshProUGUI>(bar, "Value").text);
            RectTransform fill = Find<RectTransform>(bar, "Fill");
            Assert.Equal(v.State.Blood / v.Capacity, fill.anchorMax.y, 3);
            Color full = fill.GetComponent<Image>().color;
            // Drops blood to a tenth of capacity and then samples the fill colour every 3 frames.
            // The pulse must never show the colour the bar had at half blood, and must pass
            // through more than two colours.
            v.State.Drain(v.State.Blood - 0.1f * v.Capacity);
            var colors = new HashSet<Color>();
            for (int i = 0; i < 5; i++) { Engine.Step(3); colors.Add(fill.GetComponent<Image>().color); }
            Assert.Equal(Mathf.CeilToInt(v.State.Blood).ToString(), Find<TextMeshProUGUI>(bar, "Value").text);
            Assert.DoesNotContain(full, colors);
            Assert.True(colors.Count > 2);
        }

        [Fact]
        public void AbilityIconsShowTheUnlockedAbilitiesGreyWhileCooling()
        {
            TestGame.Human();
            RectTransform row = Find<RectTransform>(Hud.instance.transform, "VampirizmAbilities");
            Engine.Step(1);
            Assert.False(row.gameObject.activeSelf);
            VampireController v = Ready();
            Assert.True(row.gameObject.activeSelf);
            var shown = new List<string>();
            // Records each visible slot as name@x. The slots are laid out 40 apart, and at level
            // 30 the bat form slot stays hidden, so blood rage moves up to 80.
            foreach (Transform slot in row) if (slot.gameObject.activeSelf) shown.Add(slot.name + "@" + ((RectTransform)slot).anchoredPosition.x);
            Assert.Equal(new[] { "dash@0", "invisibility@40", "bloodrage_gui@80" }, shown);
            Image invisibility = Find<Image>(row, "invisibility");
            Assert.Equal("vampirizm_invisibility", invisibility.sprite.name);
            // Turning invisibility on and off at once puts it on cooldown. After one frame its
            // icon swaps to the cooldown sprite, while dash keeps its normal sprite.
            v.Invisibility.Toggle();
            v.Invisibility.Toggle();
            Engine.Step(1);
            Assert.Equal("vampirizm_invisibility_cooldown", invisibility.sprite.name);
            Assert.Equal("vampirizm_dash", Find<Image>(row, "dash").sprite.name);
        }

        [Fact]
        public void AbilityKeysDefaultToTheControlsSectionAndWorkAsKeys()
        {
            VampireController v = Ready();
            var defaults = new List<string>();
            // Each binding gives its config section, key name, default key and the ZInput button
            // it drives. The order here is the same as the list below, and index 1 is
            // Invisibility.
            foreach (var binding in Controls.VampireInput.Bindings)
                defaults.Add(binding.Key.Definition.Section + "/" + binding.Key.Definition.Key + "=" + binding.Key.DefaultValue + ":" + binding.Button.Name);
            Assert.Equal(new[] { "Controls/Dash key=LeftAlt:VampirizmDash", "Controls/Invisibility key=H:VampirizmInvisibility",
                "Controls/Bat form key=B:VampirizmBatForm", "Controls/Blood rage key=Q:VampirizmBloodRage" }, defaults);
            Assert.Equal(KeyCode.H, ZInput.instance.GetButtonDef("VampirizmInvisibility").m_key);
            Tap(KeyCode.H);
            Assert.True(v.Invisibility.Active);
            Tap(KeyCode.H);
            Assert.False(v.Invisibility.Active);
        }

        [Fact]
        public void ControlsMenuListsEachActionAndARebindIsSavedToTheConfig()
        {
            TestGame.Start();
            KeyboardMouseSettings menu = Menu.instance.m_controls;
            // The menu keeps its rows and row count in private fields, so they are read by
            // reflection. The menu is switched on for Initialize and a few frames, then switched
            // off again.
            var keys = (List<KeySetting>)typeof(KeyboardMouseSettings).GetField("m_keys", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu);
            menu.gameObject.SetActive(true);
            menu.Initialize();
            Engine.Step(3);
            menu.gameObject.SetActive(false);
            foreach (string action in Actions)
            {
                // Each action must have exactly one row. The row shows the localized label and the
                // key currently bound to its button.
                KeySetting row = Assert.Single(keys, k => k.m_keyName == "Vampirizm" + action);
                Assert.Equal("VampirizmControl_" + action, row.m_keyTransform.name);
                Assert.Equal(global::Localization.instance.Localize("$vampirizm_control_" + action.ToLowerInvariant()), Find<TextMeshProUGUI>(row.m_keyTransform, "Label").text);
                Assert.Equal(ZInput.instance.GetButtonDef("Vampirizm" + action).m_key.ToString(), row.m_keyTransform.GetComponentInChildren<Button>(true).GetComponentInChildren<TMP_Text>(true).text);
            }
            // The menu lays keys out in two columns, so the row count is half the number of keys,
            // rounded up. For example, 21 keys make 11 rows.
            Assert.Equal(Mathf.CeilToInt(keys.Count / 2f), (int)typeof(KeyboardMouseSettings).GetField("m_keyRows", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu));

            VampireController v = Ready();
            var entry = Controls.VampireInput.Bindings[1].Key;
            try
            {
                // A rebind through ZInput must reach the config entry and the config file. After
                // it, H no longer toggles invisibility and J does.
                ZInput.instance.Rebind("VampirizmInvisibility", KeyCode.J);
                Assert.Equal(KeyCode.J, entry.Value);
                Assert.Contains("Invisibility key = J", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
                Tap(KeyCode.H);
                Assert.False(v.Invisibility.Active);
                Tap(KeyCode.J);
                Assert.True(v.Invisibility.Active);
            }
            finally
            {
                // Invisibility is switched off and the key is put back to H even if an assert
                // failed, so later tests start from the default binding.
                v.Invisibility.End(false);
                ZInput.instance.Rebind("VampirizmInvisibility", KeyCode.H);
            }
            Assert.Equal(KeyCode.H, entry.Value);
        }
    }
}
