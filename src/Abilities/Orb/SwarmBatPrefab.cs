using Jotunn.Managers;
using UnityEngine;

namespace Vampirizm.Abilities.Orb
{
    /// <summary>
    /// The orb's bat: a clone of the game's Bat without its mind and its drops, flown by SwarmBat.
    /// It is networked but never saved with the world.
    /// </summary>
    internal static class SwarmBatPrefab
    {
        internal const string PrefabName = "VampirizmSwarmBat";
        private const string BasePrefab = "Bat";

        private static GameObject _prefab;

        /// <summary>
        /// Create unsubscribes itself, so the prefab is built once.
        /// </summary>
        internal static void Register() => PrefabManager.OnVanillaPrefabsAvailable += Create;

        /// <summary>
        /// The prefab with its max health set to the given value, or null before it is built or
        /// when the game has no Bat.
        /// </summary>
        internal static GameObject Get(float health)
        {
            if (_prefab == null)
            {
                return null;
            }

            Character character = _prefab.GetComponent<Character>();
            if (character != null)
            {
                character.m_health = health;
            }
            return _prefab;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            PrefabManager manager = PrefabManager.Instance;
            GameObject original = manager.GetPrefab(BasePrefab);
            if (original == null || original.GetComponent<Character>() == null)
            {
                Plugin.Warn("Orb of Vampire: creature prefab " + BasePrefab + " is unavailable; the orb summons no bats.");
                return;
            }

            GameObject prefab = manager.CreateClonedPrefab(PrefabName, original);

            // The swarm steers the bat, so its own AI goes, and a summoned bat drops nothing.
            // DestroyImmediate removes them from the prefab at once, inactive children included.
            foreach (BaseAI ai in prefab.GetComponentsInChildren<BaseAI>(true))
                Object.DestroyImmediate(ai);
            foreach (CharacterDrop drop in prefab.GetComponentsInChildren<CharacterDrop>(true))
                Object.DestroyImmediate(drop);

            ZNetView view = prefab.GetComponent<ZNetView>();
            if (view == null)
            {
                view = prefab.AddComponent<ZNetView>();
            }
            // Bats live only as long as their swarm, so the world save never keeps them.
            view.m_persistent = false;

            prefab.AddComponent<SwarmBat>();
            manager.AddPrefab(prefab);
            _prefab = prefab;
        }
    }
}
