// Stand-in for Valheim's CharacterDrop (the items a creature drops when it dies, each by its own chance).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset = Vector3.zero;

    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Called when the character dies: rolls the drops and puts them in the world.</summary>
    public void OnDeath()
    {
        DropItems(GenerateDropList(), transform.position + m_spawnOffset, 0.5f);
    }

    /// <summary>Rolls each drop against its chance; a hit gives an amount between min and max (times the level).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return drops;
    }

    /// <summary>Spawns the dropped items around a point.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * dropArea;
                Vector3 position = centerPos + new Vector3(offset.x, 0.5f, offset.y);
                Instantiate(drop.Key, position, Quaternion.identity);
            }
    }
}
