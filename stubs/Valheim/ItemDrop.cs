// Stand-in for Valheim's ItemDrop (an item in the world or an item prefab) with its ItemData and SharedData.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Unlike the game's ItemDrop, whose wake also reads the item's stack, durability and quality
    /// back from its network object, this stub keeps the item data only in memory and fills in just
    /// the drop prefab.
    /// </summary>
    private void Awake()
    {
        // Prefabs carry no drop prefab; an instance finds its own by name, as the callers expect.
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(ItemData.PrefabName(gameObject));
    }

    /// <summary>Eats one piece of a placed food for the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Eat()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.CanConsumeItem(m_itemData)) return false;
        ItemData.SharedData shared = m_itemData.m_shared;
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            player.EatFood(m_itemData);
        if (shared.m_consumeStatusEffect != null)
            player.GetSEMan().AddStatusEffect(shared.m_consumeStatusEffect, true);
        RemoveOne();
        return true;
    }

    /// <summary>Takes one piece away; the last one removes the object from the world.</summary>
    private void RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            return;
        }
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null)
            ZNetScene.instance.Destroy(gameObject);
        else
            UnityEngine.Object.Destroy(gameObject);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        // A placed food (a piece) is eaten where it stands; anything else is picked up.
        if (GetComponent<Piece>() != null) return Eat();
        ItemData item = m_itemData.Clone();
        if (!user.GetInventory().AddItem(item)) return false;
        m_itemData.m_stack = 1;
        RemoveOne();
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    public string GetHoverName() => m_itemData.m_stack > 1 ? m_itemData.m_shared.m_name + " x" + m_itemData.m_stack : m_itemData.m_shared.m_name;

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public float m_lastAttackTime;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        /// <summary>A copy of the per-item state; the shared data stays shared.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.TwoHandedWeapon ||
                type == ItemType.TwoHandedWeaponLeft || type == ItemType.Bow || type == ItemType.Torch;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        /// <summary>Base damage plus the per-level damage for each quality level above the first.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            // The worldLevel argument is ignored in this stub, so only quality raises damage; the
            // game also raises gear damage by world level.
            damage.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return damage;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;

        public float GetWeight() => m_shared.m_weight * m_stack;

        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, m_worldLevel, stackOverride, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showQuality)
        {
            SharedData shared = item.m_shared;
            // This stub builds only weight, stack, quality, durability, food and consume effect
            // lines; the game's tooltip also lists gear stats such as damage, armor and block.
            var text = new StringBuilder(shared.m_description);
            text.Append("\n$item_weight: " + (shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack)).ToString("0.0"));
            if (shared.m_maxStackSize > 1)
                text.Append("\n$item_stack: " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + shared.m_maxStackSize);
            if (shared.m_maxQuality > 1 || showQuality)
                text.Append("\n$item_quality: " + qualityLevel);
            if (shared.m_useDurability)
                text.Append("\n$item_durability: " + Mathf.CeilToInt(item.m_durability) + "/" + Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f)
            {
                text.Append("\n$item_food_health: " + shared.m_food.ToString("0") + "\n$item_food_stamina: " + shared.m_foodStamina.ToString("0"));
                if (shared.m_foodEitr > 0f) text.Append("\n$item_food_eitr: " + shared.m_foodEitr.ToString("0"));
                text.Append("\n$item_food_duration: " + shared.m_foodBurnTime.ToString("0") + "s");
            }
            if (shared.m_consumeStatusEffect != null)
                text.Append("\n" + shared.m_consumeStatusEffect.m_tooltip);
            string result = text.ToString();
            return Localization.instance != null ? Localization.instance.Localize(result) : result;
        }

        /// <summary>Writes the item: prefab name, stack, durability, quality, variant, world level, equipped.</summary>
        public void Save(ZPackage pack)
        {
            pack.Write(m_dropPrefab != null ? PrefabName(m_dropPrefab) : "");
            pack.Write(m_stack);
            pack.Write(m_durability);
            pack.Write(m_quality);
            pack.Write(m_variant);
            pack.Write(m_worldLevel);
            pack.Write(m_equipped);
        }

        /// <summary>Reads what Save wrote into item and returns the stable hash of the saved prefab name.</summary>
        public static int Load(ZPackage pack, ItemData item, Version.Item version)
        {
            string prefab = pack.ReadString();
            item.m_stack = pack.ReadInt();
            item.m_durability = pack.ReadSingle();
            item.m_quality = pack.ReadInt();
            item.m_variant = pack.ReadInt();
            item.m_worldLevel = pack.ReadInt();
            item.m_equipped = pack.ReadBool();
            return prefab.GetStableHashCode();
        }

        /// <summary>An object's name without the "(Clone)" that instantiation adds.</summary>
        internal static string PrefabName(GameObject go)
        {
            string name = go.name;
            int clone = name.IndexOf("(Clone)");
            return clone >= 0 ? name.Substring(0, clone).Trim() : name;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public int m_maxQuality = 1;
            public int m_toolTier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;

            public bool m_useDurability;
            public bool m_canBeReparied = true;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public float m_armor;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;

            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_timedBlockBonus = 1.5f;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();

            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public float m_aiAttackMaxAngle = 5f;
            public bool m_aiPrioritized;
            public bool m_aiPrioritizedIfAngleCheckValid;
            public bool m_aiWhenFlying = true;
            public bool m_aiWhenWalking = true;
            public bool m_aiWhenSwiming = true;

            public EffectList m_startEffect = new EffectList();
            public EffectList m_trailStartEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();

            public PieceTable m_buildPieces;
            public List<ItemStand.OrientationSettings> m_itemStandOffsets = new List<ItemStand.OrientationSettings>();
        }
    }
}
