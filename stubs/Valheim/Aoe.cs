// Stand-in for Valheim's Aoe (an area that damages the characters inside it: breaths, explosions).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public StatusEffect m_statusEffect;

    private ItemDrop.ItemData m_itemData;
    private ItemDrop.ItemData m_ammo;
    private Character m_owner;
    private float m_hitTimer;
    private readonly HashSet<Character> m_hitList = new HashSet<Character>();

    public void Setup(Character owner, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_itemData = item;
        m_ammo = ammo;
    }

    private void FixedUpdate()
    {
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        m_hitTimer -= Time.fixedDeltaTime;
        if (m_hitTimer > 0f) return;
        m_hitTimer = m_hitInterval;
        m_hitList.Clear();
        // Only characters within m_radius are hit; Valheim's Aoe gathers colliders with a physics
        // sphere overlap and can also damage building pieces and other destructibles.
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            if (character != m_owner && !character.IsDead() && Vector3.Distance(character.GetCenterPoint(), transform.position) <= m_radius)
                OnHit(character.GetCollider(), character.GetCenterPoint());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        GameObject target = Projectile.FindHitObject(collider);
        Character character = target != null ? target.GetComponent<Character>() : null;
        if (character == null || !m_hitList.Add(character)) return false;
        HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = (hitPoint - transform.position).normalized };
        if (m_owner != null) hit.SetAttacker(m_owner);
        if (m_statusEffect != null) hit.m_statusEffectHash = m_statusEffect.NameHash();
        character.Damage(hit);
        return true;
    }
}
