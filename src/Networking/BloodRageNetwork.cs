/*
 * Carries blood-rage combat between peers. Register runs per Character and adds a
 * BloodRagePeerState holding a ledger. Every character gets the hit RPC. Players also get the
 * session, attack, cancel and splash RPCs, each accepted only from the ZDO owner. The owner's
 * Publish methods announce sessions and attacks. Every peer records them in the ledger and
 * converts network time into local realtime. RequestHit sends a hit to the victim's owner. OnHit
 * checks the attacker, the ledger window, range and obstruction, then rebuilds the hit as
 * slash-only damage and applies it. When health drops, it routes a result back that Combat.Confirm
 * consumes on the attacker's machine.
 */
using System;
using UnityEngine;
using Vampirizm.Abilities;
using Vampirizm.Core;
using Vampirizm.Feeding;

namespace Vampirizm.Networking;
/// <summary>
/// Marks a character as registered and holds that character's ledger for the lifetime of its
/// GameObject.
/// </summary>
internal sealed class BloodRagePeerState : MonoBehaviour
{
    internal readonly BloodRageAttackLedger Ledger = new BloodRageAttackLedger();
}
internal static class BloodRageNetwork
{
    internal const string SessionStartedKey = "com.syrizo.vampirizm.ragestart";
    internal const string SessionKey = "com.syrizo.vampirizm.ragesession";
    private const string SessionRpc = "Vampirizm_RageSession";
    private const string AttackRpc = "Vampirizm_RageAttack";
    private const string CancelRpc = "Vampirizm_RageCancel";
    private const string HitRpc = "Vampirizm_RageHit";
    private const string ResultRpc = "Vampirizm_RageResult";
    private const string SplashRpc = "Vampirizm_RageCut";
    /// <summary>
    /// ZRoutedRpc instance that already has ResultRpc registered. A new instance means a new
    /// session and needs registering again.
    /// </summary>
    private static ZRoutedRpc _registered;
    internal static double WorldTime => ZNet.instance == null ? 0 : ZNet.instance.GetTimeSeconds();
    /// <summary>
    /// Realtime clock used for ledger timing. Remote timestamps are converted into it by
    /// subtracting the message age.
    /// </summary>
    private static double LocalTime => Time.realtimeSinceStartupAsDouble;
    internal static void Register(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        // The existing BloodRagePeerState blocks repeated calls from registering handlers twice.
        if (view == null || !view.IsValid() || character.GetComponent<BloodRagePeerState>() != null)
        {
            return;
        }

        BloodRageAttackLedger state = character.gameObject.AddComponent<BloodRagePeerState>().Ledger;
        view.Register<ZPackage>(HitRpc, (long sender, ZPackage package) => OnHit(character, state, sender, package));
        if (character is not Player player)
        {
            return;
        }

        view.Register<Vector3, Vector3, bool>(SplashRpc, (long sender, Vector3 point, Vector3 cut, bool heavy) =>
        {
            // Effects are skipped on peers without a graphics device.
            if (sender == view.GetZDO().GetOwner() && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                BloodSplashEffect.PlayRage(point, cut, heavy);
            }
        });
        view.Register<ZPackage>(SessionRpc, (long sender, ZPackage package) =>
        {
            if (sender != view.GetZDO().GetOwner())
            {
                return;
            }
            int session = package.ReadInt();
            state.Begin(session, LocalTime);
        });
        view.Register<ZPackage>(AttackRpc, (long sender, ZPackage package) =>
        {
            if (sender != view.GetZDO().GetOwner())
            {
                return;
            }
            int session = package.ReadInt();
            int sequence = package.ReadInt();
            int phase = package.ReadInt();
            float duration = package.ReadSingle();
            double referenceTime = package.ReadDouble();
            Vector3 direction = package.ReadVector3();
            // NaN, infinite or nearly zero directions are dropped before Normalize.
            if (float.IsNaN(direction.sqrMagnitude) || float.IsInfinity(direction.sqrMagnitude) || direction.sqrMagnitude < 0.5f)
            {
                return;
            }
            direction.Normalize();
            double world = WorldTime;
            double localNow = LocalTime;
            // Translates the sender's world-time stamp into local realtime. With world 1000.5,
            // reference 1000.2 and local 50.0, the age is 0.3 and localStart is 49.7.
            double messageAge = world - referenceTime;
            double localStart = localNow - messageAge;
            ZDO remoteZdo = view.GetZDO();
            // A peer that missed the session RPC, for example by joining late, rebuilds the
            // session from the owner's ZDO.
            if (session != state.Session && remoteZdo.GetBool("com.syrizo.vampirizm.bloodrage", false) && remoteZdo.GetInt(SessionKey, 0) == session)
            {
                // Divides by ten million, turning the stored 100-nanosecond ticks into seconds
                // comparable with WorldTime. The session is only adopted when it started no later
                // than now and still falls within BloodRageRules.Duration.
                double startedAt = remoteZdo.GetLong(SessionStartedKey, 0) / 10000000.0;
                if (startedAt <= world && world - startedAt <= BloodRageRules.Duration)
                {
                    state.Begin(session, localNow - (world - startedAt));
                }
            }
            // Only attacks the ledger accepts are shown. The local player already plays its own
            // attack, so it is skipped.
            if (state.Attack(session, sequence, phase, duration, localStart, localNow))
            {
                if (player != Player.m_localPlayer)
                {
                    player.GetComponent<VampireController>()?.BloodRage?.Combat.Observe(phase, duration, (float)Math.Max(0, messageAge), direction);
                }
            }
        });
        view.Register<ZPackage>(CancelRpc, (long sender, ZPackage package) =>
        {
            if (sender != view.GetZDO().GetOwner())
            {
                return;
            }
            int session = package.ReadInt();
            int sequence = package.ReadInt();
            if (!state.Cancel(session, sequence))
            {
                return;
            }
            if (player != Player.m_localPlayer)
            {
                player.GetComponent<VampireController>()?.BloodRage?.Combat.Cancel();
            }
        });
    }
    internal static void RegisterRouted()
    {
        // Skips registration when there is no router, or when this router already has the handler.
        if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance)
        {
            return;
        }
        _registered = ZRoutedRpc.instance;
        _registered.Register<ZPackage>(ResultRpc, (long sender, ZPackage package) =>
        {
            int session = package.ReadInt();
            int sequence = package.ReadInt();
            ZDOID targetId = package.ReadZDOID();
            bool observed = package.ReadBool();
            Vector3 point = package.ReadVector3();
            // The cut direction and the heavy flag are optional trailing fields. Older or shorter
            // packages fall back to forward and false.
            Vector3 cutDirection = package.GetPos() < package.Size() ? package.ReadVector3() : Vector3.forward;
            bool heavy = package.GetPos() < package.Size() && package.ReadBool();
            VampireController.Local?.BloodRage?.Combat.Confirm(sender, session, sequence, targetId, observed, point, cutDirection, heavy);
        });
    }
    internal static void PublishSession(Player player, int session)
    {
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZPackage package = new ZPackage();
        package.Write(session);
        view.InvokeRPC(ZNetView.Everybody, SessionRpc, package);
    }
    internal static void PublishAttack(Player player, int session, int sequence, int phase, float duration, double started, Vector3 direction)
    {
        ZPackage package = new ZPackage();
        package.Write(session);
        package.Write(sequence);
        package.Write(phase);
        package.Write(duration);
        package.Write(started);
        package.Write(direction);
        // The write order here must match the reads in the AttackRpc handler.
        player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, AttackRpc, package);
    }
    internal static void PublishSplash(Player player, Vector3 point, Vector3 cut, bool heavy)
    {
        player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, SplashRpc, point, cut, heavy);
    }
    internal static void PublishCancel(Player player, int session, int sequence)
    {
        ZNetView view = player.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }
        ZPackage package = new ZPackage();
        package.Write(session);
        package.Write(sequence);
        view.InvokeRPC(ZNetView.Everybody, CancelRpc, package);
    }
    internal static void RequestHit(Character target, Player player, int session, int sequence, int phase, HitData hit, Vector3 cut)
    {
        // The layout is the attacker id, session, sequence, phase, the serialized HitData and then
        // the cut. OnHit reads it in exactly this order.
        ZPackage package = new ZPackage();
        package.Write(player.GetZDOID());
        package.Write(session);
        package.Write(sequence);
        package.Write(phase);
        hit.Serialize(ref package);
        package.Write(cut);
        // Invoked without a target peer, which sends it to the view's owner, where OnHit runs.
        target.GetComponent<ZNetView>().InvokeRPC(HitRpc, package);
    }
    private static void OnHit(Character victim, BloodRageAttackLedger victimState, long sender, ZPackage package)
    {
        ZNetView view = victim.GetComponent<ZNetView>();
        // Only the victim's owner applies damage, and never to a dead victim.
        if (Plugin.Instance == null || view == null || !view.IsValid() || !view.IsOwner() || victim.IsDead())
        {
            return;
        }
        ZDOID attackerId = package.ReadZDOID();
        int session = package.ReadInt();
        int sequence = package.ReadInt();
        int phase = package.ReadInt();
        GameObject gameObject = ZNetScene.instance?.FindInstance(attackerId);
        Player attacker = gameObject != null ? gameObject.GetComponent<Player>() : null;
        ZNetView attackerView = attacker != null ? attacker.GetComponent<ZNetView>() : null;
        BloodRageAttackLedger attackerState = attacker != null ? attacker.GetComponent<BloodRagePeerState>()?.Ledger : null;
        // The sender must own the named attacker, and that attacker must be a living vampire.
        if (attackerView == null || !attackerView.IsValid() || attackerView.GetZDO().GetOwner() != sender || attacker.IsDead() || !VampireNetwork.IsVampire(attacker))
        {
            return;
        }
        double now = LocalTime;
        if (attackerState == null || !attackerState.CanHit(session, sequence, phase, now))
        {
            LogHitRejection(sequence, phase, "attack session or hit window invalid");
            return;
        }
        if (!BloodRageCombat.ValidTarget(attacker, victim))
        {
            LogHitRejection(sequence, phase, "target excluded by owner");
            return;
        }

        Vector3 attackerCenter = attacker.GetCenterPoint();
        // Reach is measured to the closest point on the victim's collider, or to its centre when
        // it has no collider.
        Vector3 targetPoint = victim.GetCollider() != null ? victim.GetCollider().ClosestPoint(attackerCenter) : victim.GetCenterPoint();
        if (Vector3.Distance(attackerCenter, targetPoint) > 4.3f)
        {
            LogHitRejection(sequence, phase, "outside reach on target owner");
            return;
        }
        if (BloodRageCombat.Obstructed(attackerCenter, targetPoint, victim.gameObject))
        {
            LogHitRejection(sequence, phase, "obstructed on target owner");
            return;
        }

        HitData hit = new HitData();
        hit.Deserialize(ref package);
        // A cut missing from the package, or with a length outside the expected range, falls back
        // to the attacker's facing.
        Vector3 cutDirection = package.GetPos() < package.Size() ? package.ReadVector3() : attacker.transform.forward;
        float cutDirectionLength = cutDirection.sqrMagnitude;
        cutDirection = cutDirectionLength > 0.01f && cutDirectionLength < 2f ? cutDirection.normalized : attacker.transform.forward;
        float damage = hit.m_damage.m_slash;
        // Rejects invalid or extreme slash values. AcceptVictim then refuses a repeat of the same
        // attacker, session and sequence on this victim.
        if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0 || damage > 100000 || !victimState.AcceptVictim(attackerId.ToString(), session, sequence, now))
        {
            return;
        }
        // Only the slash amount is kept from the sender's HitData; every other field is set here
        // from the attacker's unarmed weapon or fixed values.
        hit = new HitData
        {
            m_damage = new HitData.DamageTypes { m_slash = damage }
        };
        hit.SetAttacker(attacker);
        hit.m_ignorePVP = false;
        hit.m_blockable = hit.m_dodgeable = true;
        hit.m_statusEffectHash = 99999;
        hit.m_skill = global::Skills.SkillType.Unarmed;
        hit.m_skillRaiseAmount = 0;
        hit.m_backstabBonus = attacker.m_unarmedWeapon.m_itemData.m_shared.m_backstabBonus;
        hit.m_staggerMultiplier = attacker.m_unarmedWeapon.m_itemData.m_shared.m_attack.m_staggerMultiplier;
        hit.m_pushForce = attacker.m_unarmedWeapon.m_itemData.m_shared.m_attackForce;
        hit.m_healthReturn = hit.m_eitrAdd = 0;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.m_point = targetPoint;
        hit.m_dir = (targetPoint - attackerCenter).normalized;

        // Feeding eligibility is read before the damage, while the victim is still in its pre-hit
        // state.
        bool eligible = DonorRegistry.CanFeed(victim);
        float previousHealth = victim.GetHealth();
        ZDOID targetId = view.GetZDO().m_uid;
        victim.Damage(hit);
        // A hit that did not lower health, for example because it was blocked or the victim was
        // immune, sends no result.
        if (victim.GetHealth() >= previousHealth)
        {
            LogHitRejection(sequence, phase, "damage did not reduce target health");
            return;
        }
        ZPackage result = new ZPackage();
        result.Write(session);
        result.Write(sequence);
        result.Write(targetId);
        result.Write(eligible);
        result.Write(targetPoint);
        result.Write(cutDirection);
        // Phases 3 and above count as heavy for the attacker's effects.
        result.Write(phase >= 3);
        ZRoutedRpc.instance?.InvokeRoutedRPC(sender, ResultRpc, result);
    }
    private static void LogHitRejection(int sequence, int phase, string reason)
    {
        Plugin.LogInfo($"[RageHit] sequence={sequence} phase={phase} hit reached target owner: {reason}");
    }
}
