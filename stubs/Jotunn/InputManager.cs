// Stand-in for Jotunn's InputManager (custom buttons bound in the game's ZInput from their config keys).
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class InputManager
    {
        public enum GamepadButton
        {
            None,
            DPadLeft,
            DPadRight,
            DPadUp,
            DPadDown,
            ButtonNorth,
            ButtonSouth,
            ButtonWest,
            ButtonEast,
            LeftShoulder,
            RightShoulder,
            LeftTrigger,
            RightTrigger,
            StartButton,
            SelectButton,
            LeftStickButton,
            RightStickButton
        }

        public static InputManager Instance { get; } = new InputManager();

        internal readonly Dictionary<string, ButtonConfig> Buttons = new Dictionary<string, ButtonConfig>();

        /// <summary>Binds the button in ZInput under its name; a changed config key rebinds it. A name added again is replaced.</summary>
        public void AddButton(string modGuid, ButtonConfig buttonConfig)
        {
            if (string.IsNullOrEmpty(buttonConfig?.Name)) { Main.Log.LogWarning($"{modGuid}: a button without a name was not added."); return; }
            if (Buttons.ContainsKey(buttonConfig.Name)) Main.Log.LogWarning($"{modGuid}: button {buttonConfig.Name} is added again; the new one replaces it.");
            // Here a repeated name replaces the old button, while Jotunn logs it as a duplicate
            // and keeps the first one.
            Buttons[buttonConfig.Name] = buttonConfig;
            if (buttonConfig.Config != null) buttonConfig.Config.SettingChanged += (sender, args) =>
            {
                if (Buttons.TryGetValue(buttonConfig.Name, out ButtonConfig current) && current == buttonConfig) Register(buttonConfig);
            };
            Register(buttonConfig);
        }

        internal void RegisterAll()
        {
            foreach (ButtonConfig button in Buttons.Values) Register(button);
        }

        /// <summary>
        /// Without a Config this binds KeyCode.None, while Jotunn binds ButtonConfig.Key instead.
        /// </summary>
        private static void Register(ButtonConfig button) =>
            ZInput.instance.AddButton(button.Name, button.Config != null ? button.Config.Value : KeyCode.None);
    }
}
