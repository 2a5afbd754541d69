/*
 * Carries vampire drains and bites between the attacker and whoever owns the victim's network
 * object. The attacker sends a drain tick to the victim's view. The owner checks the attacker's
 * ZDO and the victim's ledger, deals damage, and sends the outcome back to that peer only, where
 * the local controller's drain logic takes it. Bites on players go to the bitten player's own
 * client, which answers with a conversion result shown as a message. DrainVictim keeps the ledger
 * on the victim and pulls held creatures in front of the vampire. SerpentKingNetwork lets the
 * server bind one Serpent and tell its owner to transform it.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Combat;
using Vampirizm.Conversion;
using Vampirizm.Core;
using Vampirizm.Feeding;
using Vampirizm.Skills;

namespace Vampirizm.Networking
{
    internal static class DrainNetwork
    {
        /// <summary>
        /// These names must be registered and invoked with the same strings on every peer.
        /// </summary>
        internal const string DrainRpc = "Vampirizm_Drain";
        internal const string DrainResultRpc = "Vampirizm_DrainResult";
        internal const string BiteRpc = "Vampirizm_Bite";
        internal const string BiteResultRpc = "Vampirizm_BiteResult";
        internal const string ReleaseRpc = "Vampirizm_DrainRelease";
        /// <summary>
        /// A ZDO float on the victim holding the damage all drains have dealt, so it travels with
        /// the victim across owners.
        /// </summary>
        internal const string DrainedKey = "com.syrizo.vampirizm.drained";

        /// <summary>
        /// Extra metres allowed beyond the bite range, for movement between sending and checking.
        /// </summary>
        private const float DistanceTolerance = 2f;
        /// <summary>
        /// Marks which routed RPC instance already holds the result handlers, so they are
        /// registered once per instance.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// Players only take the bite handler; every other character takes drain and release. Views
        /// without a ZDO are skipped.
        /// </summary>
        internal static void RegisterCharacter(Character character)
        {
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null) return;
            if (character is Player player)
            {
                view.Register<ZPackage>(BiteRpc, (s, p) => OnBite(player, s, p));
                return;
            }
            view.Register<ZPackage>(DrainRpc, (s, p) => OnDrain(character, s, p));
            view.Register<ZPackage>(ReleaseRpc, (s, p) => OnRelease(character, s, p));
        }

        // Re-register the results when the routed RPC system is replaced (new session).
        internal static void RegisterRouted()
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null || ReferenceEquals(_registeredOn, routed)) return;
            _registeredOn = routed;
            routed.Register<ZPackage>(DrainResultRpc, OnDrainResult);
            routed.Register<ZPackage>(BiteResultRpc, OnBiteResult);
        }

        // The victim's ledger expires this long after the last valid request.
        internal static float Timeout(float interval) { return interval * 2.5f + 1f; }

        // Attacker → victim owner.
        internal static void RequestDrain(Character target, Player attacker, int session, int tick)
        {
            // The write order must match the reads in OnDrain: attacker, session, tick, then the
            // two skill levels as floats.
            ZPackage pkg = new ZPackage();
            pkg.Write(attacker.GetZDOID());
            pkg.Write(session);
            pkg.Write(tick);
            pkg.Write(VampirismSkill.Level(attacker));                      // vampirism (own skill)
            pkg.Write(attacker.GetSkillLevel(global::Skills.SkillType.BloodMagic)); // blood_magic
            target.GetComponent<ZNetView>().InvokeRPC(DrainRpc, pkg);
        }

        // Releases the owner's ledger when the (already severed) session ends early —
        // sprint, melee, a foreign command — so the glue and the drain restore without
        // the timeout's delay.
        internal static void RequestRelease(Character target, int session)
        {
            // A destroyed or invalid target is skipped silently.
            ZNetView view = target ? target.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(session);
            view.InvokeRPC(ReleaseRpc, pkg);
        }

        internal static void RequestBite(Player target, ZDOID attacker, string attackerName)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(attacker);
            // A null name is written as empty so the reader's ReadString always finds a string.
            pkg.Write(attackerName ?? "");
            target.GetComponent<ZNetView>().InvokeRPC(BiteRpc, pkg);
        }

        /// <summary>
        /// The attacker's ZDO must exist, be owned by the sending peer and carry the vampire flag.
        /// Range is the bat range or the bite range, plus the tolerance, measured to the victim's
        /// closest point. With a bite range of 3, the squared distance must be at most 25.
        /// </summary>
        private static bool Authenticate(long sender, ZDOID attacker, Character victim, out ZDO attackerZdo)
        {
            attackerZdo = ZDOMan.instance?.GetZDO(attacker);
            if (attackerZdo == null || attackerZdo.GetOwner() != sender ||
                !attackerZdo.GetBool("com.syrizo.vampirizm.vampire")) return false;
            float range = (attackerZdo.GetBool("com.syrizo.vampirizm.batform") ? DrainRules.BatRange : Plugin.Instance.Settings.BiteRange.Value) +
                DistanceTolerance;
            Vector3 position = attackerZdo.GetPosition();
            return (position - DrainTargeting.ClosestPoint(victim, position)).sqrMagnitude <= range * range;
        }

        // Victim owner authority: validate, apply, answer. All state reads and mutations
        // happen here and nowhere else.
        private static void OnDrain(Character victim, long sender, ZPackage package)
        {
            ZNetView view = victim.GetComponent<ZNetView>();
            // Only the owner handles a drain; other peers drop it without replying.
            if (!Plugin.Instance || view == null || !view.IsValid() || !view.IsOwner()) return;
            ZDOID attacker = package.ReadZDOID();
            int session = package.ReadInt();
            int tick = package.ReadInt();
            float vampirismLevel = package.ReadSingle();
            float bloodMagicLevel = package.ReadSingle();
            // A reply is sent for every status, rejections included, so the attacker learns why a
            // tick failed.
            DrainStatus status = Drain(victim, view, sender, attacker, session, tick, vampirismLevel,
                bloodMagicLevel, out float blood, out bool xpAllowed, out bool died);
            ZPackage reply = new ZPackage();
            reply.Write(session);
            reply.Write(tick);
            reply.Write((int)status);
            reply.Write(blood);
            reply.Write(xpAllowed);
            reply.Write(died);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, DrainResultRpc, reply);
        }

        private static DrainStatus Drain(Character victim, ZNetView view, long sender, ZDOID attacker,
            int session, int tick, float vampirismLevel, float bloodMagicLevel,
            out float blood, out bool xpAllowed, out bool died)
        {
            // The outs start empty so every early return reports no blood, no XP and no death.
            blood = 0f; xpAllowed = false; died = false;
            Configuration.VampireConfig settings = Plugin.Instance.Settings;
            if (victim.IsDead() || victim.GetHealth() <= 0f) return DrainStatus.Dead;
            // When the identity checks pass and authentication still fails, distance is the only
            // cause left, so the answer is TooFar.
            if (!Authenticate(sender, attacker, victim, out ZDO attackerZdo))
                return ZDOMan.instance?.GetZDO(attacker) is { } found &&
                    found.GetOwner() == sender &&
                    found.GetBool("com.syrizo.vampirizm.vampire") ? DrainStatus.TooFar : DrainStatus.Rejected;
            if (!DonorRegistry.CanFeed(victim)) return DrainStatus.NotDonor;
            DrainVictim condition = DrainVictim.Ensure(victim);
            float interval = settings.BiteInterval.Value;
            int ticks = DrainRules.SessionTicks(settings.BiteMaxDuration.Value, interval) + 1;
            // Anything but Accepted ends before damage, and any other verdict is reported as
            // Expired.
            DrainVerdict verdict = condition.Ledger.Accept(sender, session, tick, Time.time, Timeout(interval), ticks);
            switch (verdict)
            {
                case DrainVerdict.Stale: return DrainStatus.Stale;
                case DrainVerdict.Busy: return DrainStatus.Busy;
                case DrainVerdict.Accepted: break;
                default: return DrainStatus.Expired;
            }
            // Hold and glue are recomputed on every accepted tick. The glue names the attacker
            // only for a held, liftable victim of a non-bat attacker; otherwise ZDOID.None clears
            // it.
            condition.Held = DonorRegistry.CanHold(victim);
            bool batForm = attackerZdo.GetBool("com.syrizo.vampirizm.batform");
            condition.SetGlue(condition.Held && !batForm && DrainRules.CanLift(DonorRegistry.PrefabId(victim))
                ? attacker : ZDOID.None);
            if (tick <= 1) return DrainStatus.Ok;   // the grab moment deals no damage
            float before = victim.GetHealth();
            HitData hit = new HitData();
            float baseDamage = batForm ? settings.BatBiteDamage.Value : settings.BiteDamage.Value;
            // Base damage is scaled in turn by the skill levels the attacker sent, the sacrifice
            // bonus, and one plus the Serpent essence bonus.
            baseDamage *= VampireDamageRules.DrainMultiplier(vampirismLevel, bloodMagicLevel);
            baseDamage *= SacrificeBonusRules.Multiplier(VampireNetwork.Bonus(attackerZdo, "drain_damage_percent"));
            baseDamage *= 1f + BloodEssenceProgression.Bonus(VampireNetwork.EssenceCount(attackerZdo, BloodEssenceKind.Serpent), .05f,
                attackerZdo.GetBool("com.syrizo.vampirizm.bloodrage"));
            hit.m_damage.m_damage = DrainRules.DealtDamage(baseDamage, before);   // health is the floor
            hit.m_attacker = attacker;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = victim.GetCenterPoint();
            // The hit points from the attacker's current ZDO position toward the victim.
            hit.m_dir = (victim.transform.position - ZDOMan.instance.GetZDO(attacker).GetPosition()).normalized;
            victim.Damage(hit);

            // Taken measures the health really lost, after resistances; it never goes below zero.
            float taken = Mathf.Max(0f, before - victim.GetHealth());
            // Bat bites give their fixed blood scaled by the share of base damage that landed.
            // With 4 blood, base damage 10 and 5 taken, that is 2, capped at 4.
            blood = batForm ? settings.BatBiteBlood.Value * Mathf.Clamp01(taken / Mathf.Max(0.1f, baseDamage)) :
                DrainRules.Blood(taken, settings.BloodPerDamage.Value);
            ZDO zdo = view.GetZDO();
            float drained = zdo.GetFloat(DrainedKey, 0f) + taken;
            zdo.Set(DrainedKey, drained);
            xpAllowed = drained <= victim.GetMaxHealth();   // overflow excludes the fatal surplus
            died = victim.IsDead() || victim.GetHealth() <= 0f;
            // A death ends the ledger and the hold at once rather than waiting for the timeout.
            if (died) condition.Release();
            return DrainStatus.Ok;
        }

        // The victim owner's side of a session the attacker stopped. Validated by the open
        // ledger, so a stale or foreign RPC changes nothing.
        private static void OnRelease(Character victim, long sender, ZPackage package)
        {
            ZNetView view = victim.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            int session = package.ReadInt();
            DrainVictim condition = victim.GetComponent<DrainVictim>();
            // Only the ledger's current attacker and session can end the hold.
            if (condition != null && condition.Ledger.Attacker == sender &&
                condition.Ledger.Session == session) condition.Release();
        }

        // Local player only.
        private static void OnBite(Player victim, long sender, ZPackage package)
        {
            // Runs only on the bitten player's own client, where the conversion choice is made.
            if (!Plugin.Instance || victim != Player.m_localPlayer) return;
            ZDOID attacker = package.ReadZDOID();
            string attackerName = package.ReadString();
            // A failed authentication answers Failed without asking the player.
            BiteConversionResult result = Authenticate(sender, attacker, victim, out _)
                ? VampireConversion.AcceptBite(victim, attackerName) : BiteConversionResult.Failed;
            ZPackage reply = new ZPackage();
            reply.Write((int)result);
            // The bitten player's name is sent back; OnBiteResult reads it into its attackerName
            // variable and passes it to the message.
            reply.Write(victim.GetPlayerName());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BiteResultRpc, reply);
        }

        private static void OnDrainResult(long sender, ZPackage package)
        {
            VampireController controller = VampireController.Local;
            // With no local controller, the result is dropped.
            if (controller == null) return;
            int session = package.ReadInt();
            int tick = package.ReadInt();
            DrainStatus status = (DrainStatus)package.ReadInt();
            float blood = package.ReadSingle();
            bool xpAllowed = package.ReadBool();
            bool died = package.ReadBool();
            // Fields are read in the order OnDrain wrote them.
            controller.Drain.OnResult(session, tick, status, blood, xpAllowed, died);
        }

        private static void OnBiteResult(long sender, ZPackage package)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            BiteConversionResult result = (BiteConversionResult)package.ReadInt();
            string attackerName = package.ReadString();
            string key;
            switch (result)
            {
                case BiteConversionResult.Converted: key = "$vampirizm_bite_converted"; break;
                case BiteConversionResult.Refused: key = "$vampirizm_bite_refused"; break;
                case BiteConversionResult.AlreadyVampire: key = "$vampirizm_bite_already"; break;
                case BiteConversionResult.Disabled: key = "$vampirizm_bite_disabled"; break;
                // Failed and any unlisted result fall back to the failure message.
                default: key = "$vampirizm_bite_failed"; break;
            }
            player.Message(MessageHud.MessageType.Center, global::Localization.instance.Localize(key, attackerName));
        }
    }

    // Marks a grabbed pet so the non-hostile guards skip it, and — during an active
    // session — moves it each fixed step toward the vampire's head.
    internal sealed class DrainVictim : MonoBehaviour
    {
        private const float MouthHeight = 1.45f;   // the head's centre, off a human (floor pivot)
        private const float BodyGap = 0.05f;       // between the mouth and the body's surface
        private const float PullRate = 6f;         // per-second exponential catch-up

        private ZNetView _view;
        private Character _character;
        /// <summary>
        /// The cached Player for _glueTo, cleared by SetGlue and found again on the next physics
        /// step.
        /// </summary>
        private Player _vampire;
        private ZDOID _glueTo = ZDOID.None;

        /// <summary>
        /// The ledger lives on this component, so it lasts as long as the component stays on the
        /// victim.
        /// </summary>
        internal readonly DrainLedger Ledger = new DrainLedger();
        internal bool Held { get; set; }

        /// <summary>
        /// Adds the component on first use and reuses it afterwards.
        /// </summary>
        internal static DrainVictim Ensure(Character character)
        {
            DrainVictim victim = character.GetComponent<DrainVictim>();
            return victim != null ? victim : character.gameObject.AddComponent<DrainVictim>();
        }

        internal static bool IsHeld(Component ai)
        {
            DrainVictim victim = ai.GetComponent<DrainVictim>();
            return victim != null && victim.Held;
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _character = GetComponent<Character>();
        }

        // Owner-only; `dt` is the physics step. Nothing is synced — the relation is
        // derived from the ZDO id.
        internal void FixedStep(float dt)
        {
            if (!Held || _glueTo.IsNone() || _character == null || _view == null || !_view.IsOwner()) return;
            if (_vampire == null)
            {
                // If the vampire's instance is not loaded, this step is skipped and the lookup is
                // tried again on the next.
                GameObject vampire = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_glueTo) : null;
                _vampire = vampire != null ? vampire.GetComponent<Player>() : null;
                if (_vampire == null) return;
            }
            Rigidbody body = Body(_character);
            if (body == null) return;

            // The pet hangs in front of the vampire at mouth height, turned sideways.
            Vector3 forward = _vampire.transform.forward;
            forward.y = 0f;
            // A vampire looking nearly straight up or down has no usable horizontal facing, so the
            // step is skipped.
            if (forward.sqrMagnitude < 0.001f) return;
            forward.Normalize();
            CapsuleCollider collider = _character.GetCollider();
            Vector3 scale = transform.lossyScale;
            Vector3 primaryCenter = collider != null ? Vector3.Scale(collider.center, scale) : Vector3.up * .5f;
            // Turned sideways, the creature's local X axis points back at the vampire, so an
            // X-aligned capsule uses its half height and any other capsule its radius, scaled by
            // X.
            float primaryRadius = collider == null ? .3f : (collider.direction == 0 ? collider.height * .5f : collider.radius) * scale.x;
            Vector3 up = Vector3.up;
            Vector3 side = Vector3.Cross(up, forward);
            Quaternion target = Quaternion.LookRotation(side);
            // The collider's rotated centre is subtracted so the centre, not the pivot, lands at
            // mouth height beyond the vampire's radius, the creature's extent and the gap.
            Vector3 desired = _vampire.transform.position + up * MouthHeight + forward * (_vampire.GetRadius() + primaryRadius + BodyGap) -
                target * primaryCenter;

            // A 0.02 s step gives t of about 0.113, which keeps the catch-up the same at any step
            // rate.
            float t = 1f - Mathf.Exp(-PullRate * dt);
            desired = Vector3.Lerp(body.position, desired, t);
            target = Quaternion.Slerp(body.rotation, target, t);
            // The velocity is zeroed so the physics step does not move it a second time.
            body.position = desired;
            body.rotation = target;
            // The transform is set too so the visible position matches the body at once.
            transform.SetPositionAndRotation(desired, target);
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }

        // Releases the hold once ownership is lost or the ledger lapses.
        private void Update()
        {
            if (!Held) return;
            // If the plugin instance is gone, the timeout falls back to 0.
            float timeout = Plugin.Instance ? DrainNetwork.Timeout(Plugin.Instance.Settings.BiteInterval.Value) : 0f;
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !Ledger.IsActive(Time.time, timeout))
                Release();
        }

        internal void Release()
        {
            Ledger.Release();
            Held = false;
            SetGlue(ZDOID.None);
        }

        internal void SetGlue(ZDOID vampire)
        {
            // Setting the same id keeps the cached player.
            if (vampire == _glueTo) return;
            _glueTo = vampire;
            _vampire = null;   // re-resolved on the next fixed step
        }

        /// <summary>
        /// Reads Character's m_body field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    }

    // Server-side claim of the Serpent King: one Serpent is bound, and its owner is told
    // to transform it.
    internal static class SerpentKingNetwork
    {
        private const string ClaimRpc = "Vampirizm_ClaimSerpentKing";
        private const string TransformRpc = "Vampirizm_TransformSerpentKing";

        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZDOID>(ClaimRpc, (s, id) => Claim(s, id));
            ZRoutedRpc.instance.Register<ZDOID>(TransformRpc, (s, id) => Transform(s, id));
        }

        internal static void Request(ZDOID id) => ZRoutedRpc.instance.InvokeRoutedRPC(ClaimRpc, id);  // to the server

        private static void Claim(long sender, ZDOID id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            // The claim needs a live Serpent, owned by the sender and not a hunt target; health
            // defaults to 1 when unset.
            if (zdo == null || Vampirizm.Hunts.BloodHuntServer.IsTarget(zdo) || zdo.GetOwner() != sender ||
                zdo.GetPrefab() != "Serpent".GetStableHashCode() || zdo.GetFloat(ZDOVars.s_health, 1f) <= 0f) return;
            // The stored value of this key is the bound Serpent's id; any other Serpent is turned
            // away, while the bound one may transform again.
            if (ZoneSystem.instance.GetGlobalKey("spawned_serpent_king", out string claimed))   // already claimed
            { if (claimed != id.ToString()) return; }   // only the bound Serpent may transform
            else if (ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Int, "VampirizmSerpentTransformed".GetStableHashCode()).Select(ZDOMan.instance.GetZDO).
                Any(z => z != null && z.GetPrefab() == "Serpent".GetStableHashCode() && z.GetBool("VampirizmSerpentTransformed")))
            { ZoneSystem.instance.SetGlobalKey("spawned_serpent_king"); return; }
            else ZoneSystem.instance.SetGlobalKey("spawned_serpent_king " + id);   // bind this Serpent
            // The transform order goes back only to the claiming owner.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TransformRpc, id);
        }

        private static void Transform(long sender, ZDOID id)
        {
            ZNet net = ZNet.instance;
            // Only the server may order a transform: on the server its own UID, elsewhere the
            // server peer's, or 0 with no server peer.
            if (net == null || sender != (net.IsServer() ? ZNet.GetUID() : net.GetServerPeer()?.m_uid ?? 0L)) return;
            // Nothing happens if the Serpent is not loaded here or has no SerpentHydra.
            ZNetScene.instance?.FindInstance(id)?.GetComponent<Creatures.SerpentHydra>()?.Transform();
        }
    }
}
