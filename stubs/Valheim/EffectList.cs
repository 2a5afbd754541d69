// Stand-in for Valheim's EffectList (a list of effect prefabs spawned together at a point).
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// Instantiates each enabled effect (of the variant, when one is given) at the position;
    /// attached effects become children of the parent (or its named child).
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID originator = default)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
                parent = FindChild(parent, effect.m_childTransform) ?? parent;
            Vector3 position = parent != null && parent != baseParent ? parent.position : basePos;
            Quaternion rotation = effect.m_randomRotation ? UnityEngine.Random.rotation
                : effect.m_inheritParentRotation && parent != null ? parent.rotation : baseRot;
            GameObject instance = UnityEngine.Object.Instantiate(effect.m_prefab, position, rotation);
            // m_inheritParentScale and m_multiplyParentVisualScale are never read in this stub.
            // Valheim scales an effect by its parent's scale when those flags are set.
            if (effect.m_scale) instance.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if ((effect.m_attach || effect.m_follow) && parent != null) instance.transform.SetParent(parent, true);
            created.Add(instance);
        }
        return created.ToArray();
    }

    private static Transform FindChild(Transform parent, string name)
    {
        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            if (child.name == name) return child;
            Transform found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
