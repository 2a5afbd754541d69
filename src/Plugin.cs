/*
 * Acts as the BepInEx entry point that sets up the whole mod in Awake. It creates the config and
 * loads the blood altar YAML settings, and it hooks prefab resolution to Jotunn's registration
 * events. It fills the item, silver, donor and friendly registries from config and registers
 * content and commands. Last, it applies Harmony patches one class at a time. The static Instance
 * gives other code the settings and logger. OnDestroy undoes the event hooks and patches, clears
 * sound and effect caches, and ends running effects on every VampireController in the scene.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Vampirizm.Abilities;
using Vampirizm.Abilities.Orb;
using Vampirizm.Audio;
using Vampirizm.Building;
using Vampirizm.Combat;
using Vampirizm.Commands;
using Vampirizm.Configuration;
using Vampirizm.Feeding;
using Vampirizm.Controls;
using Vampirizm.Items;
using Vampirizm.Localization;
using Vampirizm.Hunts;
using Jotunn.Utils;
using Vampirizm.Networking;
using Vampirizm.Creatures;
using Vampirizm.Skills;

namespace Vampirizm
{
    /// <summary>
    /// Every client and the server must run the mod, and their versions must match down to the
    /// patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This GUID also prefixes the save key, the skill identifier, the Harmony id and the altar
        /// config file name.
        /// </summary>
        public const string PluginGuid = "com.syrizo.vampirizm";
        public const string PluginName = "Vampirizm";
        public const string PluginVersion = "1.0.0";

        private Harmony _harmony;

        internal static Plugin Instance { get; private set; }
        internal VampireConfig Settings { get; private set; }
        internal BloodAltarConfigurationService AltarSettings { get; private set; }

        private void Awake()
        {
            // Instance is assigned first so that Warn and LogInfo work during the rest of setup.
            Instance = this;
            Settings = new VampireConfig(Config);
            AltarSettings = new BloodAltarConfigurationService();
            // The altar settings come from a separate YAML file in the BepInEx config folder,
            // named after the GUID.
            AltarSettings.Load(Path.Combine(BepInEx.Paths.ConfigPath, $"{PluginGuid}.blood_altar.yaml"));
            BloodAltarConfigurationSync.Register();
            // ResolvePrefabs runs whenever either registration event fires; both subscriptions are
            // removed in OnDestroy.
            PrefabManager.OnPrefabsRegistered += AltarSettings.ResolvePrefabs;
            ItemManager.OnItemsRegistered += AltarSettings.ResolvePrefabs;
            // The registries take their lists from config entries created above, so Settings must
            // exist before these calls.
            BloodItemRegistry.Initialize(Settings.BloodItems, Settings.AllowMeads);
            SilverRegistry.Initialize(Settings.SilverItems, Settings.SilverContactItems);
            DonorRegistry.Initialize(Settings.Donors, Settings.NeverDonors, Settings.NoHoldDonors);
            FriendlyRegistry.Initialize(Settings.FriendlyCreatures);
            VampireLocalization.Register();
            VampirismSkill.Register();
            VampireRune.Register();
            BloodyStew.Register();
            BloodyWine.Register();
            BloodEssences.Register();
            VampireFoods.Register();
            VampireOrb.Register();
            Coffins.Register();
            HeartOfDarkness.Register();
            TrophyStand.Register();
            BloodAltar.Register();
            BloodHuntServer.RegisterPrefab();
            BloodHuntClient.RegisterLocalization();
            SwarmBatPrefab.Register();
            SerpentSounds.Register();
            SerpentHalloween.Register();
            VampireCommand.Register();
            VampireInput.Register(Config);
            _harmony = new Harmony(PluginGuid);
            // Only types that carry HarmonyPatch directly (inherit: false) are processed. Each
            // class is patched on its own, so a failure is logged and the remaining classes still
            // install.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes()
                .Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), inherit: false).Length != 0))
            {
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception error) { Logger.LogError($"Failed to install Harmony patches from {type.FullName}: {error}"); }
            }
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; Valheim {Version.GetVersionString()}");
        }

        /// <summary>
        /// Both helpers do nothing while Instance is null, that is, before Awake or after
        /// OnDestroy.
        /// </summary>
        internal static void Warn(string message) => Instance?.Logger.LogWarning(message);
        internal static void LogInfo(string message) => Instance?.Logger.LogInfo(message);

        internal static void SaveControlSettings()
        {
            // A failed config save is logged as a warning instead of being thrown to the caller.
            try { Instance?.Config.Save(); }
            catch (Exception error) { Warn($"Could not save ability controls: {error}"); }
        }

        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= AltarSettings.ResolvePrefabs;
            ItemManager.OnItemsRegistered -= AltarSettings.ResolvePrefabs;
            _harmony?.UnpatchSelf(); SerpentSounds.Clear(); EmbeddedSounds.Clear(); SerpentHalloween.Clear();
            // For each controller in the scene, the altar ritual effect is cancelled and blood
            // rage and invisibility are ended, so none of them stay active after the plugin
            // unloads.
            foreach (Core.VampireController controller in UnityEngine.Object.FindObjectsByType<Core.VampireController>(UnityEngine.FindObjectsSortMode.None))
            { Building.BloodAltarRitualEffect.Cancel(controller.GetComponent<Player>()); controller.BloodRage?.End(); controller.Invisibility?.End(false); }
            // Instance is cleared last; after this Warn and LogInfo become no-ops.
            Effects.BloodRageEffect.Clear(); Instance = null;
        }
    }
}
