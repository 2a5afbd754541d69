// Stand-in for Jotunn's PrefabManager (custom prefabs under an inactive root, handed to ZNetScene; vanilla lookups).
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>Adding a name again (a reloaded plug-in) replaces the earlier prefab, as in the other managers.</summary>
    public partial class PrefabManager
    {
        private static GameObject _root;

        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Raised when the game's prefabs exist, before custom content is registered.</summary>
        public static event Action OnVanillaPrefabsAvailable;
        /// <summary>Raised after every custom prefab, item and piece reached the game.</summary>
        public static event Action OnPrefabsRegistered;

        internal readonly Dictionary<string, CustomPrefab> Prefabs = new Dictionary<string, CustomPrefab>();

        /// <summary>Inactive holder of every prefab made here, so they never awake or update.</summary>
        internal static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("Jotunn prefabs");
                    _root.SetActive(false);
                    Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }

        /// <summary>A bare prefab with a mesh, a box collider and (by default) a ZNetView.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Root, false);
            prefab.AddComponent<MeshFilter>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<BoxCollider>();
            if (addZNetView) prefab.AddComponent<ZNetView>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original != null) return CreateClonedPrefab(name, original);
            Main.Log.LogWarning($"Cannot clone {name}: prefab {baseName} does not exist.");
            return null;
        }

        /// <summary>A copy of the prefab under the inactive root, named name.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = Object.Instantiate(prefab, Root, false);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, true));

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (!customPrefab.IsValid()) { Main.Log.LogWarning("Custom prefab without a prefab was not added."); return; }
            string name = customPrefab.Prefab.name;
            if (Prefabs.TryGetValue(name, out CustomPrefab old))
            {
                Main.Log.LogWarning($"Custom prefab {name} is added again; the new one replaces it.");
                GameRegistry.RemovePrefab(old.Prefab);
            }
            Prefabs[name] = customPrefab;
            if (Main.Started) GameRegistry.AddPrefab(customPrefab.Prefab);
        }

        /// <summary>A custom prefab, item or piece by name, else the game's prefab or item of that name.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out CustomPrefab custom) && custom.Prefab != null) return custom.Prefab;
            GameObject own = ItemManager.Instance.GetItem(name)?.ItemPrefab ?? PieceManager.Instance.GetPiece(name)?.PiecePrefab;
            return own != null ? own : GameRegistry.FindPrefab(name);
        }

        public void DestroyPrefab(string name)
        {
            if (!Prefabs.TryGetValue(name, out CustomPrefab custom)) return;
            Prefabs.Remove(name);
            GameRegistry.RemovePrefab(custom.Prefab);
            if (custom.Prefab != null) Object.Destroy(custom.Prefab);
        }

        internal void RegisterAll()
        {
            foreach (CustomPrefab custom in Prefabs.Values)
                if (custom.Prefab != null) GameRegistry.AddPrefab(custom.Prefab);
        }

        internal static void RaiseVanillaPrefabsAvailable() => Main.Raise(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
        internal static void RaisePrefabsRegistered() => Main.Raise(OnPrefabsRegistered, nameof(OnPrefabsRegistered));

        /// <summary>Objects of the game (and custom ones) by name and type.</summary>
        public static partial class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (typeof(StatusEffect).IsAssignableFrom(typeof(T))) return GameRegistry.FindStatusEffect(name) as T;
                GameObject prefab = Instance.GetPrefab(name);
                if (prefab == null) return null;
                if (typeof(T) == typeof(GameObject) || typeof(T) == typeof(Object)) return prefab as T;
                if (typeof(Component).IsAssignableFrom(typeof(T))) return prefab.GetComponent(typeof(T)) as T;
                return null;
            }
        }
    }
}
