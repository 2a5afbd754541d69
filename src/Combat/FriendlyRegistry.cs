/*
 * Keeps a set of creature prefab names parsed from a config entry and decides whether a creature
 * treats a vampire player as an ally. The set is rebuilt and replaced on every setting change, and
 * any entries the parser rejects are logged.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Vampirizm.Core;
using Vampirizm.Networking;

namespace Vampirizm.Combat;

// Creatures that treat vampires as allies. Matching is by prefab name.
internal static class FriendlyRegistry
{
    private static HashSet<string> _ids = new HashSet<string>();
    private static ConfigEntry<string> _source;

    internal static void Initialize(ConfigEntry<string> source)
    {
        _source = source;
        _source.SettingChanged += (_, __) => Rebuild();
        Rebuild();
    }

    private static void Rebuild()
    {
        var ignored = new List<string>();
        _ids = PrefabIdList.Parse(_source.Value, ignored);
        if (ignored.Count > 0)
        {
            Plugin.Warn("Friendly creatures: ignored entries: " + string.Join(", ", ignored));
        }
    }

    internal static bool IsListed(Character creature)
    {
        // An empty set returns false before the prefab name is looked up.
        return creature != null
            && _ids.Count > 0
            && _ids.Contains(Utils.GetPrefabName(creature.gameObject));
    }

    internal static bool IsFriendlyTo(Character creature, Character target)
    {
        return target is Player player
            && !(creature is Player)
            && IsListed(creature)
            && VampireNetwork.IsVampire(player);
    }
}
