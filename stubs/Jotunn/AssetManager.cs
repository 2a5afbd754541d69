// Stand-in for Jotunn's AssetManager (soft references to the game's assets by name, once the game has started).
using System.Collections.Generic;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class AssetManager
    {
        public static AssetManager Instance { get; } = new AssetManager();

        /// <summary>The game's assets can be referenced once its prefabs are loaded.</summary>
        public bool IsReady() => Main.Started;

        /// <summary>
        /// A reference to the game's asset of that name: a prefab, a component of one, or a material
        /// its renderers use. Not valid when there is none.
        /// </summary>
        public SoftReference<T> GetSoftReference<T>(string name) where T : Object
        {
            T asset = Find<T>(name);
            return asset != null ? new SoftReference<T>(new AssetID(name), asset) : default;
        }

        private static T Find<T>(string name) where T : Object
        {
            if (typeof(T) != typeof(Material)) return PrefabManager.Cache.GetPrefab<T>(name);
            IEnumerable<GameObject> prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs) : Enumerable.Empty<GameObject>();
            if (ObjectDB.instance != null) prefabs = prefabs.Concat(ObjectDB.instance.m_items);
            foreach (GameObject prefab in prefabs.Where(x => x != null))
                foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null && material.name == name) return material as T;
            return null;
        }
    }
}
