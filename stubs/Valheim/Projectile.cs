// Stand-in for Valheim's Projectile (a flying shot that hits the first character or solid thing on its way).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_gravity;
    public float m_ttl = 4f;
    public float m_aoe;
    public GameObject m_spawnOnHit;

    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammo;
    private bool m_didHit;

    /// <summary>
    /// hitNoise is ignored in this stub, while Valheim keeps it as the noise the projectile makes
    /// when it hits.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
    }

    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Destroy(gameObject);
            return;
        }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position;
        Vector3 to = from + m_vel * dt;
        if (Physics.Linecast(from, to, out RaycastHit hit) && FindHitObject(hit.collider) != (m_owner != null ? m_owner.gameObject : null))
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position = to;
    }

    /// <summary>The object a collider belongs to: the one with a ZNetView or a Character above it, else the collider's own.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        Character character = collider.GetComponentInParent<Character>();
        if (character != null) return character.gameObject;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        if (view != null) return view.gameObject;
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        bool hitCharacter = false, didDamage = false;
        if (m_aoe > 0f) DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        else
        {
            // Only a Character takes damage in this stub; in Valheim a projectile also damages any
            // other destructible object it hits, such as trees, rocks and build pieces.
            GameObject target = FindHitObject(collider);
            Character character = target != null ? target.GetComponent<Character>() : null;
            if (character != null)
            {
                HitData hit = HitFor(hitPoint);
                hit.m_hitCollider = collider;
                character.Damage(hit);
            }
        }
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character == m_owner || character.IsDead() || Vector3.Distance(character.GetCenterPoint(), hitPoint) > m_aoe) continue;
            character.Damage(HitFor(hitPoint));
            hitCharacter = didDamage = true;
        }
    }

    private HitData HitFor(Vector3 point)
    {
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData { m_damage = m_damage };
        hit.m_point = point;
        hit.m_dir = m_vel.normalized;
        if (m_owner != null) hit.SetAttacker(m_owner);
        return hit;
    }
}
