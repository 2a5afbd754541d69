/*
 * Registers the four vampire ability buttons with Jotunn's input manager, each backed by BepInEx
 * config entries, and answers press queries by action. Register must run first, since Pressed and
 * MirrorRebinds only scan the bindings it adds. MirrorRebinds copies rebinds made in the game's
 * menu back into the keyboard config entries by turning each input path into a KeyCode, using a
 * table built once from ZInput's private KeyCodeToPath. Changing either config entry saves the
 * control settings.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vampirizm.Controls
{
    internal static class VampireInput
    {
        private static readonly List<VampireBinding> All = new List<VampireBinding>();
        /// <summary>
        /// Both private game methods are bound to delegates through AccessTools when the class is
        /// initialized.
        /// </summary>
        private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
        private static readonly Func<KeyCode, bool, string> KeyCodeToPath = AccessTools.MethodDelegate<Func<KeyCode, bool, string>>(AccessTools.Method(typeof(ZInput), "KeyCodeToPath", new[] { typeof(KeyCode), typeof(bool) }));
        private static Dictionary<string, KeyCode> _keysByPath;

        internal static IReadOnlyList<VampireBinding> Bindings => All;

        internal static void Register(ConfigFile config)
        {
            Add(config, VampireAction.Dash, "Dash", KeyCode.LeftAlt);
            Add(config, VampireAction.Invisibility, "Invisibility", KeyCode.H);
            Add(config, VampireAction.BatForm, "Bat form", KeyCode.B);
            Add(config, VampireAction.BloodRage, "Blood rage", KeyCode.Q);
        }

        private static void Add(ConfigFile config, VampireAction action, string title, KeyCode key)
        {
            // BatForm becomes "batform", giving the hint token "$vampirizm_action_batform" and the
            // label token "$vampirizm_control_batform".
            string suffix = action.ToString().ToLowerInvariant();
            var keyConfig = config.Bind("Controls", title + " key", key, "Keyboard or mouse button. Rebinding it in Valheim's Controls menu is saved here.");
            var padConfig = config.Bind("Controls", title + " gamepad button", InputManager.GamepadButton.None, "Gamepad button; None disables it. Every gamepad button already has a vanilla action, so pick one you do not use.");
            keyConfig.SettingChanged += (sender, args) => Plugin.SaveControlSettings();
            padConfig.SettingChanged += (sender, args) => Plugin.SaveControlSettings();

            var button = new ButtonConfig
            {
                Name = "Vampirizm" + action,
                Config = keyConfig,
                GamepadConfig = padConfig,
                HintToken = "$vampirizm_action_" + suffix
            };
            // The button name, for example "VampirizmDash", is the key that Pressed and
            // MirrorRebinds later pass to ZInput.
            InputManager.Instance.AddButton("com.syrizo.vampirizm", button);
            All.Add(new VampireBinding(action, button, keyConfig, "$vampirizm_control_" + suffix));
        }

        internal static bool Pressed(Player player, VampireAction action)
        {
            // Nothing counts as pressed while a rebind is in progress or while the player is not
            // taking input.
            if (ZInput.s_IsRebindActive || player == null || !TakeInput(player)) return false;
            // The first binding with a matching action decides the result.
            foreach (var binding in All)
                if (binding.Action == action) return ZInput.GetButtonDown(binding.Button.Name);
            return false;
        }

        internal static void MirrorRebinds()
        {
            if (ZInput.instance == null) return;
            var changed = false;
            foreach (var binding in All)
            {
                try
                {
                    var definition = ZInput.instance.GetButtonDef(binding.Button.Name);
                    if (definition == null) continue;
                    // An empty path maps to KeyCode.None, so a cleared binding clears the stored
                    // key.
                    var path = definition.GetActionPath(true) ?? "";
                    var key = KeyCode.None;
                    if (path.Length > 0 && !KeysByPath().TryGetValue(path, out key))
                    {
                        Plugin.Warn($"Cannot save {binding.Action} binding with unsupported input path: {path}");
                        continue; // keep the current key rather than silently unbinding
                    }
                    // Only keys that differ are written and flagged, which keeps the save at the
                    // end to runs with a real change.
                    if (binding.Key.Value != key) { binding.Key.Value = key; changed = true; }
                }
                catch (Exception ex) { Plugin.Warn($"Cannot save {binding.Action} binding: {ex}"); }
            }
            if (changed) Plugin.SaveControlSettings();
        }

        private static Dictionary<string, KeyCode> KeysByPath()
        {
            if (_keysByPath != null) return _keysByPath;
            var keys = new Dictionary<string, KeyCode>(System.StringComparer.OrdinalIgnoreCase);
            // Keys whose path equals the path of None are skipped, along with empty paths.
            var noneKey = KeyCodeToPath(KeyCode.None, false);
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                // Values from JoystickButton0 upward are skipped, and for keys that share a path,
                // the first in enum order wins. Lookups ignore case.
                if (key == KeyCode.None || key >= KeyCode.JoystickButton0) continue; // ignore joystick-button duplicates
                var path = KeyCodeToPath(key, false);
                if (!string.IsNullOrEmpty(path) && path != noneKey && !keys.ContainsKey(path)) keys[path] = key;
            }
            // The table is built once and reused for the rest of the process.
            return _keysByPath = keys;
        }
    }
}
