/*
 * Holds three sets of prefab ids from config: allowed donors, denied donors and creatures that
 * cannot be held. All three are rebuilt together whenever any of the settings changes. Donor
 * eligibility requires a living, non-boss, non-player character whose prefab name is allowed and
 * not denied. Tamed creatures are excluded unless the caller permits them, and CanFeed never does.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Feeding
{
    internal static class DonorRegistry
    {
        private static HashSet<string> _allowed = new HashSet<string>();
        private static HashSet<string> _denied = new HashSet<string>();
        private static HashSet<string> _noHold = new HashSet<string>();
        private static ConfigEntry<string> _allowedSource;
        private static ConfigEntry<string> _deniedSource;
        private static ConfigEntry<string> _noHoldSource;

        internal static void Initialize(ConfigEntry<string> allowed, ConfigEntry<string> denied,
            ConfigEntry<string> noHold)
        {
            _allowedSource = allowed;
            _deniedSource = denied;
            _noHoldSource = noHold;
            allowed.SettingChanged += (_, __) => Rebuild();
            denied.SettingChanged += (_, __) => Rebuild();
            noHold.SettingChanged += (_, __) => Rebuild();
            Rebuild();
        }

        private static void Rebuild()
        {
            var errors = new List<string>();
            // Errors from all three lists go into one shared list and a single warning.
            _allowed = PrefabIdList.Parse(_allowedSource.Value, errors);
            _denied = PrefabIdList.Parse(_deniedSource.Value, errors);
            _noHold = PrefabIdList.Parse(_noHoldSource.Value, errors);
            if (errors.Count > 0)
                Plugin.Warn("Donor lists: ignored entries: " + string.Join(", ", errors));
        }

        internal static string PrefabId(Character character)
        {
            return Utils.GetPrefabName(character.gameObject);
        }

        internal static bool CanFeed(Character character)
        {
            return IsEligibleDonor(character, allowTamed: false);
        }

        /// <summary>
        /// Denial outranks allowance inside DrainRules.IsDonor, so an id in both lists is never a
        /// donor.
        /// </summary>
        internal static bool IsEligibleDonor(Character character, bool allowTamed)
        {
            return character != null && !(character is Player) && !character.IsDead() && !character.IsBoss()
                && (allowTamed || !character.IsTamed())
                && DrainRules.IsDonor(PrefabId(character), _allowed, _denied);
        }

        /// <summary>
        /// Independent of donor eligibility: any prefab not on the no-hold list counts as holdable.
        /// </summary>
        internal static bool CanHold(Character character)
        {
            return !_noHold.Contains(PrefabId(character));
        }
    }
}
