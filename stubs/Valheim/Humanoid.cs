// Stand-in for Valheim's Humanoid (a character with an inventory, equipment and weapon attacks).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    public EffectList m_consumeItemEffects = new EffectList();

    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected VisEquipment m_visEquipment;
    protected Attack m_currentAttack;
    protected float m_lastCombatTimer = 999f;
    protected bool m_blocking;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public ItemDrop.ItemData LeftItem => m_leftItem;

    protected override void SetupCharacter()
    {
        m_visEquipment = GetComponent<VisEquipment>();
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !IsPlayer()) GiveDefaultItems();
    }

    /// <summary>Puts the default items in the inventory and equips the first weapon among them.</summary>
    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (m_inventory.AddItem(item) && m_rightItem == null && item.IsWeapon()) EquipItem(item, false);
        }
    }

    public Inventory GetInventory() => m_inventory;

    protected override void UpdateCharacter(float dt)
    {
        m_lastCombatTimer += dt;
        if (m_currentAttack != null && !m_currentAttack.Update(dt)) m_currentAttack = null;
    }

    // ---- equipment ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored in this stub, and no equip effect ever plays; the game
        // plays the item's equip effects when the flag is true.
        if (item == null || InAttack()) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) m_leftItem = item;
                else m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            // Ammo lands in this default case and is refused in this stub, unlike the game, which
            // equips ammo in a slot of its own.
            default:
                return false;
        }
        item.m_equipped = true;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        SetupEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
            UnequipItem(item, false);
    }

    private bool IsItemEquiped(ItemDrop.ItemData item)
        => item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem);

    /// <summary>Puts the hand items away (on the back) or takes them out again.</summary>
    public void HideHandItems()
    {
        if (m_rightItem == null && m_leftItem == null) return;
        ItemDrop.ItemData right = m_rightItem, left = m_leftItem;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        m_hiddenLeftItem = left;
        SetupEquipment();
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null) EquipItem(left, false);
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Tells the model which items to show in the hands, on the back and on the body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!isRagdoll)
        {
            visEq.SetRightItem(ItemHash(m_rightItem));
            visEq.SetLeftItem(ItemHash(m_leftItem), m_leftItem?.m_variant ?? 0);
            visEq.SetRightBackItem(ItemHash(m_hiddenRightItem), m_hiddenRightItem?.m_variant ?? 0);
            visEq.SetLeftBackItem(ItemHash(m_hiddenLeftItem), m_hiddenLeftItem?.m_variant ?? 0);
        }
        visEq.SetChestItem(ItemHash(m_chestItem));
        visEq.SetLegItem(ItemHash(m_legItem));
        visEq.SetHelmetItem(ItemHash(m_helmetItem));
        visEq.SetShoulderItem(ItemHash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0);
        visEq.SetUtilityItem(ItemHash(m_utilityItem));
    }

    private static int ItemHash(ItemDrop.ItemData item)
        => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>The weapon in use: the right hand's, a bow in the left, or the bare fists.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch) return m_rightItem;
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    /// <summary>What blocks: the shield in the left hand, else the weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetCurrentBlocker()
        => m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();

    /// <summary>Monsters pick the weapon whose range and cooldown fit the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        // targetStatic, hurtFriend and friend are ignored in this stub, so only the distance to
        // targetCreature is checked; the game also picks weapons aimed at static targets and at
        // hurt friends.
        if (InAttack()) return;
        float distance = targetCreature != null ? Vector3.Distance(targetCreature.transform.position, transform.position) : 0f;
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (!item.IsWeapon() || Time.time - item.m_lastAttackTime < item.m_shared.m_aiAttackInterval) continue;
            if (IsSwimming() ? !item.m_shared.m_aiWhenSwiming : m_flying ? !item.m_shared.m_aiWhenFlying : !item.m_shared.m_aiWhenWalking) continue;
            if (targetCreature != null && (distance > item.m_shared.m_aiAttackRange + targetCreature.GetRadius() || distance < item.m_shared.m_aiAttackRangeMin)) continue;
            if (best == null || item.m_shared.m_aiPrioritized && !best.m_shared.m_aiPrioritized) best = item;
        }
        if (best != null) EquipItem(best, false);
    }

    // ---- attacks ----

    public override bool InAttack() => m_currentAttack != null;

    /// <summary>Starts the current weapon's attack (or its secondary attack).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering() || InDodge()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_attackType == Attack.AttackType.None && secondaryAttack) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, m_body, m_zanim, weapon)) return false;
        weapon.m_lastAttackTime = Time.time;
        m_currentAttack = attack;
        m_lastCombatTimer = 0f;
        return true;
    }

    public override bool IsBlocking() => m_blocking && !InAttack();

    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        // Blocking in this stub has no parry, and m_timedBlockBonus is never read; the game
        // rewards a well-timed block. Here stamina costs half the hit's damage. Example: block
        // power 10 at quality 2 with 5 per level gives 15. A 40-damage hit then costs 20 stamina
        // and is scaled by (40 - 15) / 40, which leaves 25.
        float power = blocker.m_shared.m_blockPower + Mathf.Max(0, blocker.m_quality - 1) * blocker.m_shared.m_blockPowerPerLevel;
        float total = hit.GetTotalDamage();
        if (!HaveStamina(total * 0.5f)) return false;
        UseStamina(total * 0.5f);
        hit.m_damage.Modify(Mathf.Clamp01((total - power) / Mathf.Max(total, 0.01f)));
        return hit.GetTotalDamage() <= 0f;
    }

    /// <summary>Uses an item from the inventory: equips or unequips gear, eats food.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // A hotbar use offers the item first to what the player looks at (an item stand takes it).
        GameObject hover = !fromInventoryGui && this is Player player ? player.GetHoverObject() : null;
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item, false);
            return;
        }
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Eating or drinking; players have stomachs, other humanoids do not.</summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) => false;
}
