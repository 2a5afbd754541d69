// Stand-in for Jotunn's configs (item, piece, requirement, skill and button settings, crafting station names).
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    /// <summary>Settings of a custom item and its recipe; unset values (null, -1) keep the cloned item's own.</summary>
    public partial class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public float Weight { get; set; } = -1f;
        public int StackSize { get; set; } = -1;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>Settings of a custom piece: its table (e.g. "Hammer"), category by name, station and resources.</summary>
    public partial class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite Icon { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    /// <summary>One resource of a recipe or piece, by item prefab name.</summary>
    public partial class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public partial class SkillConfig
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public float IncreaseStep { get; set; } = 1f;
        public Sprite Icon { get; set; }
    }

    /// <summary>A custom input button: its name in ZInput, keyboard key and gamepad button from config.</summary>
    public partial class ButtonConfig
    {
        public string Name { get; set; }
        public ConfigEntry<KeyCode> Config { get; set; }
        public ConfigEntry<InputManager.GamepadButton> GamepadConfig { get; set; }
        public string HintToken { get; set; }
    }

    /// <summary>Prefab names of the vanilla crafting stations.</summary>
    public static partial class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
