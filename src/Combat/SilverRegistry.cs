/*
 * Holds two prefab-name sets parsed from config, one for items that make a hit silver and one for
 * items counted on contact. Each set is rebuilt whole whenever its own entry changes. Items are
 * matched through the prefab id that BloodItemRegistry resolves.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Vampirizm.Feeding;

namespace Vampirizm.Combat;

// Silver-tagged items by prefab name. A weapon or its ammunition makes an
// attack silver; contact items are counted across the whole inventory.
internal static class SilverRegistry
{
    private static HashSet<string> _weapons = new HashSet<string>();
    private static HashSet<string> _contact = new HashSet<string>();
    private static ConfigEntry<string> _weaponSource;
    private static ConfigEntry<string> _contactSource;

    internal static void Initialize(ConfigEntry<string> weapons, ConfigEntry<string> contact)
    {
        _weaponSource = weapons;
        _contactSource = contact;
        // Each handler rebuilds only its own set and swaps in a new one, leaving the other set
        // untouched.
        _weaponSource.SettingChanged += (_, __) => _weapons = Rebuild(_weaponSource, "Silver items");
        _contactSource.SettingChanged += (_, __) => _contact = Rebuild(_contactSource, "Silver contact items");
        _weapons = Rebuild(_weaponSource, "Silver items");
        _contact = Rebuild(_contactSource, "Silver contact items");
    }

    private static HashSet<string> Rebuild(ConfigEntry<string> source, string name)
    {
        var ignored = new List<string>();
        var ids = Core.PrefabIdList.Parse(source.Value, ignored);
        if (ignored.Count > 0)
        {
            Plugin.Warn($"{name}: ignored entries: " + string.Join(", ", ignored));
        }
        return ids;
    }

    internal static bool IsSilver(ItemDrop.ItemData item)
    {
        return Matches(_weapons, item);
    }

    internal static int ContactStacks(Inventory inventory)
    {
        if (inventory == null || _contact.Count == 0)
        {
            return 0;
        }
        // Counts inventory entries, not units: two slots holding 10 contact items each give 2, and
        // a null inventory or an empty set gives 0.
        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (Matches(_contact, item))
            {
                count++;
            }
        }
        return count;
    }

    private static bool Matches(HashSet<string> ids, ItemDrop.ItemData item)
    {
        // An item with no resolvable prefab id never matches either set.
        string prefab = BloodItemRegistry.PrefabId(item);
        return prefab != null && ids.Contains(prefab);
    }
}
