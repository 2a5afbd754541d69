/*
 * Runs a placeable altar's sacrifice ritual through one networked record: a serialized
 * BloodAltarState stored in the altar's ZDO, which the State getter decodes and caches. The local
 * player's use and item actions become offer, gold or cancel requests. The owner checks these in
 * OnRequest and writes the new record. Update and TickOwner then keep sending consume, grant,
 * refund or finish commands to the recipient's peer, and the recipient answers with consumed,
 * delivered or finished reports that Receive matches by ritual id, revision and operation before
 * moving the stage on. While the altar awaits blood, nearby creatures are armed, and a death proof
 * from an armed creature's owner commits the sacrifice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vampirizm.Configuration;
using Vampirizm.Core;
using Vampirizm.Hunts;

namespace Vampirizm.Building
{
    internal sealed class BloodAltarInteraction : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO key that holds the serialized state; Write stores an empty string here when the
        /// record is cleared.
        /// </summary>
        internal const string StateKey = "com.syrizo.vampirizm.altar.v1";
        /// <summary>
        /// A single RPC name carries every message kind, and the first string in each package picks
        /// the handler in Receive.
        /// </summary>
        internal const string Rpc = "Vampirizm_AltarV1";
        internal const string RecoveryPrefab = "vampirizm_altar_recovery";
        /// <summary>
        /// Holds the live altars: an altar is added in Awake only when its view has a ZDO, and is
        /// removed in OnDestroy.
        /// </summary>
        internal static readonly List<BloodAltarInteraction> Instances = new();
        /// <summary>
        /// The last raw string read from the ZDO and its parsed result, so the state is parsed
        /// again only when the stored string changes.
        /// </summary>
        string _raw;
        BloodAltarState _state;
        /// <summary>
        /// Set when the stored string fails to parse; the altar then shows the protected text and
        /// TickOwner stops, but the raw string stays in the ZDO unchanged.
        /// </summary>
        bool _corrupt;
        /// <summary>
        /// Unscaled time before which Update will not tick again; Write resets it to 0 so the next
        /// Update ticks at once.
        /// </summary>
        float _retryAt;
        /// <summary>
        /// Item and operation id of this client's last request; Receive hands the item on only when
        /// a command's operation matches this id.
        /// </summary>
        ItemDrop.ItemData _pendingItem;
        string _pendingOperation;
        /// <summary>
        /// Maps each armed creature's ZDO id to the peer that owned it when armed; OnDeathProof
        /// accepts a death only from that peer.
        /// </summary>
        readonly Dictionary<ZDOID, long> _armed = new();
        /// <summary>
        /// Makes sure TransferRecovery spawns at most one recovery copy.
        /// </summary>
        bool _transferred;
        internal ZNetView View { get; private set; }

        /// <summary>
        /// True on the copy spawned by TransferRecovery; that copy refuses new requests and
        /// destroys itself once its record is cleared.
        /// </summary>
        internal bool Recovery => Utils.GetPrefabName(gameObject) == RecoveryPrefab;

        internal BloodAltarState State
        {
            get
            {
                if (View == null || !View.IsValid()) return null;
                var raw = View.GetZDO().GetString(StateKey, "");
                if (_raw == raw) return _state;
                _raw = raw;
                // _raw is updated before parsing, so a bad string is logged once rather than every
                // frame, and _corrupt stays set until the stored string changes.
                try { _state = BloodAltarState.Read(raw); _corrupt = false; }
                catch (Exception e) { _state = null; _corrupt = true; Plugin.Warn($"Blood altar record preserved: {e.Message}"); }
                return _state;
            }
        }

        void Awake()
        {
            View = GetComponent<ZNetView>();
            if (View == null || View.GetZDO() == null) return;
            Instances.Add(this);
            View.Register<ZPackage>(Rpc, (sender, package) =>
            {
                // Packages over 32 KiB are dropped unread, and any exception while reading is
                // logged and swallowed, so a malformed message never escapes the handler.
                try { if (package.Size() <= 32 * 1024) Receive(sender, package); }
                catch (Exception e) { Plugin.Warn($"Rejected altar message: {e.Message}"); }
            });
        }

        void OnDestroy() => Instances.Remove(this);

        internal void Write(BloodAltarState state)
        {
            // Only the ZDO owner writes; on every other peer the call does nothing.
            if (!View.IsOwner()) return;
            View.GetZDO().Set(StateKey, state?.Serialize() ?? "");
            _retryAt = 0;
        }

        /// <summary>
        /// Writes kind, serialized state and success flag in the order that Receive reads them
        /// back.
        /// </summary>
        void Send(long peer, string kind, BloodAltarState state, bool success = true)
        {
            var package = new ZPackage();
            package.Write(kind);
            package.Write(state.Serialize());
            package.Write(success);
            View.InvokeRPC(peer, Rpc, package);
        }

        internal static Player Recipient(long id)
        {
            // Searches the loaded players; returns null when the recipient is not loaded, and
            // TickOwner then skips sending.
            return Player.GetAllPlayers().FirstOrDefault(p => p.GetPlayerID() == id);
        }

        bool Authenticate(long sender, Player player)
        {
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            // The player's own ZDO must be owned by the sending peer, so a peer can act only for
            // its own character.
            return view != null && view.IsValid() && view.GetZDO().GetOwner() == sender;
        }

        internal bool CanInteract(Player player)
        {
            if (player == null || player.IsDead() || player.IsTeleporting() || !Networking.VampireNetwork.IsVampire(player)) return false;
            var range = Plugin.Instance.AltarSettings.Current.InteractionDistanceM;
            // Compares squared lengths: with a 4 m range the limit is 16, so a player 3 m away (9)
            // passes the distance check.
            return (player.transform.position - transform.position).sqrMagnitude <= range * range &&
                   BloodAltarAccess.Check(player, transform.position);
        }

        internal static string Text(string key, params string[] args)
        {
            // Keys get a shared prefix, e.g. Text("busy") localizes "$vampirizm_altar_busy".
            return global::Localization.instance.Localize("$vampirizm_altar_" + key, args);
        }

        internal static string RewardText(BloodAltarState state)
        {
            // The reward is shown with at most two decimals, e.g. 1.5 gives "1.5" and 2.0 gives
            // "2".
            return Text("stat_" + state.Stat, state.Reward.ToString("0.##"));
        }

        static void Message(Player player, string key, params string[] args)
        {
            if (player != null) player.Message(MessageHud.MessageType.Center, Text(key, args));
        }

        public float GetHoverOffset() => 1.1f;
        public string GetHoverName() => "$piece_vampirizm_blood_altar";

        public string GetHoverText()
        {
            var state = State;
            // Checked after reading State, because the getter is what sets _corrupt.
            if (_corrupt) return Text("protected");
            // No state gives ready; AwaitingGold or Preparing gives gold; AwaitingBlood gives
            // blood; Refunding gives returning; any other stage gives accepted.
            var key = state == null ? "ready" :
                state.Stage == SacrificeStage.AwaitingGold || state.Stage == SacrificeStage.Preparing ? "gold" :
                state.Stage == SacrificeStage.AwaitingBlood ? "blood" :
                state.Stage == SacrificeStage.Refunding ? "returning" : "accepted";
            var text = $"$piece_vampirizm_blood_altar\n{Text(key)}";
            if (state != null)
            {
                text += "\n" + Text("preview", state.RecipientName, state.Count.ToString(), ItemName(state.Trophy), RewardText(state));
                text += "\n" + Text("paid", state.GoldPaid.ToString(), state.GoldRequired.ToString());
                if (state.Stage == SacrificeStage.AwaitingBlood)
                    text += "\n" + Text("donor_hint", Plugin.Instance.AltarSettings.Current.BloodSacrifice.RadiusM.ToString("0.##"));
                // The cancel hint appears under the same uncommitted, no-operation condition that
                // Interact checks for Shift+use.
                if (!state.Committed && state.Operation == null) text += "\n[<color=yellow>Shift + $KEY_Use</color>] " + Text("cancel");
            }
            else text += "\n" + Text("instructions");
            if (Player.m_localPlayer != null && Networking.VampireNetwork.IsVampire(Player.m_localPlayer))
                text += "\n[<color=yellow>$KEY_Use</color>] $vampirizm_hunt_open";
            // Localized a second time so the $ tokens inside the literals (piece name, key
            // binding, hunt label) are resolved too.
            return global::Localization.instance.Localize(text);
        }

        static string ItemName(string id)
        {
            // Falls back to the raw prefab id when ObjectDB, the prefab or its ItemDrop is
            // missing.
            return ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? id;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player)) return false;
            var state = State;
            // Shift+use by the stored recipient, while the ritual is uncommitted and idle, cancels
            // it.
            if (alt && state != null && !state.Committed && state.Operation == null && state.Recipient == player.GetPlayerID() && CanInteract(player))
            {
                Request("cancel", player, null, 0);
                return true;
            }
            // A plain use by the local player in range opens the hunt menu; anything else just
            // shows the hover text as a message.
            if (!alt && player == Player.m_localPlayer && CanInteract(player)) BloodHuntMenu.Open(this);
            else player.Message(MessageHud.MessageType.Center, GetHoverText());
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Once past this check the method always returns true, so the item is treated as
            // handled even when it is refused.
            if (!(user is Player player) || player != Player.m_localPlayer || item?.m_dropPrefab == null) return false;
            var controller = VampireController.Local;
            if (controller == null || !controller.CanChange || !controller.IsActiveVampire || !CanInteract(player))
            {
                Message(player, "vampire_only");
                return true;
            }
            var state = State;
            if (_corrupt) { Message(player, "protected"); return true; }
            if (!Plugin.Instance.AltarSettings.Current.Enabled) { Message(player, "disabled"); return true; }
            if (state != null && state.Recipient != player.GetPlayerID()) { Message(player, "same_player"); return true; }
            // Items are accepted only while the stage is AwaitingGold with no operation in flight,
            // or when there is no ritual at all.
            if (state?.Operation != null || (state != null && state.Stage != SacrificeStage.AwaitingGold))
            {
                Message(player, "busy");
                return true;
            }
            var id = Utils.GetPrefabName(item.m_dropPrefab);
            if (state == null)
            {
                var config = Plugin.Instance.AltarSettings;
                if (!config.IsRecipeAvailable(id)) { Message(player, "wrong_trophy"); return true; }
                if (controller.State.Sacrifices.ActiveRitual != null) { Message(player, "reservation"); return true; }
                var allowance = BloodAltarRules.Allowance(controller.State.Sacrifices, config.Current, id);
                // The whole stack is offered, and it must be between 1 and the allowance.
                if (item.m_stack < 1 || item.m_stack > allowance) { Message(player, "limit", allowance.ToString()); return true; }
                Request("offer", player, item, item.m_stack);
            }
            else
            {
                if (id != state.Currency) { Message(player, "coins"); return true; }
                // BloodAltarRules.Payment turns the stack into a coin count from the amount paid
                // and required; the owner checks again that the count fits the remaining debt.
                Request("gold", player, item, BloodAltarRules.Payment(item.m_stack, state.GoldPaid, state.GoldRequired));
            }
            return true;
        }

        void Request(string kind, Player player, ItemDrop.ItemData item, int count)
        {
            // Writes kind, player ZDOID, revision (-1 with no state), ritual id ("" with none), a
            // new operation id, item prefab name and count; OnRequest reads them in exactly this
            // order.
            var package = new ZPackage();
            package.Write(kind);
            package.Write(player.GetZDOID());
            var state = State;
            package.Write(state?.Revision ?? -1);
            package.Write(state?.RitualId ?? "");
            // A fresh id for each request; its item is kept so the later consume command can be
            // matched to it.
            _pendingOperation = Guid.NewGuid().ToString("N");
            _pendingItem = item;
            package.Write(_pendingOperation);
            package.Write(item?.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            package.Write(count);
            View.InvokeRPC(Rpc, package);
        }

        void Receive(long sender, ZPackage package)
        {
            var kind = package.ReadString();
            // Requests and death proofs have their own package layouts; every other kind carries a
            // state report and a success flag.
            if (kind == "offer" || kind == "gold" || kind == "cancel") { OnRequest(sender, kind, package); return; }
            if (kind == "death") { OnDeathProof(sender, package); return; }
            var report = BloodAltarState.Read(package.ReadString());
            var ok = package.ReadBool();
            if (report == null) return;
            if (kind == "consume" || kind == "grant" || kind == "refund" || kind == "finish")
            {
                // Owner-to-player commands count only when they come from the altar's current
                // owner and match this client's replicated ritual, revision and stage.
                if (View.GetZDO().GetOwner() != sender) return;
                var current = State;
                if (current == null || current.RitualId != report.RitualId || current.Revision != report.Revision || current.Stage != report.Stage) return;
                if (!Recovery && report.AltarId != View.GetZDO().m_uid.ToString()) return;
                Networking.BloodAltarNetwork.OnPlayerOperation(this, kind, report, _pendingOperation == report.Operation ? _pendingItem : null);
                return;
            }
            // The remaining kinds are reports from the recipient, and only the owner handles them.
            if (!View.IsOwner()) return;
            var state = State;
            var player = state != null ? Recipient(state.Recipient) : null;
            // Reports must come from the stored recipient's own peer and match ritual, revision
            // and operation exactly.
            if (state == null || !Authenticate(sender, player) || state.RitualId != report.RitualId || state.Revision != report.Revision || state.Operation != report.Operation) return;
            if (kind == "consumed")
            {
                // When ConfirmConsumption fails, nothing is written and the next tick sends the
                // consume command again.
                if (!BloodAltarTransaction.ConfirmConsumption(state, report.Operation, report.Revision, ok, Recovery, out var clear)) return;
                // When ConfirmConsumption asks for a clear, the record is cleared and a
                // recovery copy removes itself. Otherwise the state is kept and nearby creatures
                // are armed.
                if (clear) { Write(null); if (Recovery) ZNetScene.instance.Destroy(gameObject); }
                else { Write(state); ArmDonors(); }
            }
            else if (kind == "delivered" && ok && BloodAltarTransaction.AcknowledgeDelivery(state, report.Revision)) Write(state);
            else if (kind == "finished" && ok && state.Stage == SacrificeStage.Complete && PresentationFinished(state))
            {
                Write(null);
                if (Recovery) ZNetScene.instance.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Replies always go to whichever peer owns the altar's ZDO at that moment.
        /// </summary>
        internal void Reply(string kind, BloodAltarState state, bool success) => Send(View.GetZDO().GetOwner(), kind, state, success);

        void OnRequest(long sender, string kind, ZPackage package)
        {
            if (!View.IsOwner() || Recovery) return;
            var playerId = package.ReadZDOID();
            var revision = package.ReadInt();
            var ritual = package.ReadString();
            var operation = package.ReadString();
            var id = package.ReadString();
            var count = package.ReadInt();
            var instance = ZNetScene.instance.FindInstance(playerId);
            var player = instance != null ? instance.GetComponent<Player>() : null;
            var state = State;
            // The operation id must be 32 hex digits with no dashes, the "N" format that Request
            // produces.
            if (_corrupt || !Authenticate(sender, player) || !CanInteract(player) || !BloodAltarRules.MatchesRequest(state, ritual, revision) || !Guid.TryParseExact(operation, "N", out var _)) return;
            if (kind == "offer")
            {
                var config = Plugin.Instance.AltarSettings;
                // A new offer needs an empty altar and a count from 1 to MaxTrophiesPerBatch.
                if (state != null || !config.Current.Enabled || !config.IsRecipeAvailable(id) || count < 1 || count > config.Current.MaxTrophiesPerBatch) return;
                var recipe = config.Current.Recipes[id];
                state = new BloodAltarState
                {
                    RitualId = Guid.NewGuid().ToString("N"), WorldId = ZNet.instance.GetWorldUID(), AltarId = View.GetZDO().m_uid.ToString(),
                    Recipient = player.GetPlayerID(), RecipientName = player.GetPlayerName(), Trophy = id, CountKey = recipe.CountKey ?? id,
                    Count = count, Currency = config.Current.CurrencyPrefab, GoldRequired = checked(recipe.GoldPerTrophy * count),
                    Stat = recipe.Reward.Stat, Reward = recipe.Reward.PerTrophy * count, ConfigurationRevision = config.Revision,
                    Stage = SacrificeStage.Preparing, Operation = operation, Ritual = config.Current.Ritual
                };
                Write(state);
            }
            else
            {
                // Cancel and gold come only from the recipient, and only while the ritual is
                // uncommitted with no operation pending.
                if (state == null || state.Recipient != player.GetPlayerID() || state.Committed || state.Operation != null) return;
                if (kind == "cancel")
                {
                    if (BloodAltarTransaction.BeginRefund(state)) Write(state);
                    return;
                }
                else
                {
                    // The count must fit the remaining debt: with 100 required and 60 paid, only 1
                    // to 40 coins are accepted.
                    if (state.Stage != SacrificeStage.AwaitingGold || id != state.Currency || count < 1 || count > state.GoldRequired - state.GoldPaid) return;
                    if (!BloodAltarTransaction.BeginPayment(state, operation, count)) return;
                    Write(state);
                }
            }
            // Ticks at once so the new command goes out without waiting for the one-second retry.
            TickOwner();
        }

        void Update()
        {
            var state = State;
            // Every client, owner or not, drives the ritual effect once a victim is committed.
            if (state != null && state.Committed && state.Victim != null) BloodAltarRitualEffect.Observe(this, state);
            if (View == null || !View.IsValid() || !View.IsOwner()) return;
            // The owner arms donors every frame while waiting for blood, but ticks at most once
            // per unscaled second.
            if (state?.Stage == SacrificeStage.AwaitingBlood) ArmDonors();
            if (Time.unscaledTime < _retryAt) return;
            _retryAt = Time.unscaledTime + 1f;
            TickOwner();
        }

        /// <summary>
        /// The command for the current stage is sent again on each tick until a report changes the
        /// state, which gives retries over lost messages.
        /// </summary>
        void TickOwner()
        {
            var state = State;
            if (state == null || _corrupt) return;
            var player = Recipient(state.Recipient);
            var peer = player != null ? player.GetComponent<ZNetView>() : null;
            if (peer == null || !peer.IsValid()) return;
            if (state.Stage == SacrificeStage.RitualPlaying)
            {
                // Reward delivery starts once StrikeAt seconds of network time have passed since
                // StartedAt.
                if (ZNet.instance.GetTimeSeconds() - state.StartedAt < state.Ritual.StrikeAt) return;
                if (!BloodAltarTransaction.BeginRewardDelivery(state, ZNet.instance.GetTimeSeconds())) return;
                Write(state);
            }
            if (state.Stage == SacrificeStage.Complete && !PresentationFinished(state)) return;
            // A pending operation comes first (consume), then RewardPending (grant), Refunding
            // (refund) and Complete (finish); other stages send nothing.
            var kind = state.Operation != null ? "consume" : state.Stage == SacrificeStage.RewardPending ? "grant" : state.Stage == SacrificeStage.Refunding ? "refund" : state.Stage == SacrificeStage.Complete ? "finish" : null;
            if (kind != null) Send(peer.GetZDO().GetOwner(), kind, state);
        }

        static bool PresentationFinished(BloodAltarState s)
        {
            // The presentation counts as finished when there is no victim or when Duration seconds
            // have passed since StartedAt.
            return s.Victim == null || ZNet.instance.GetTimeSeconds() - s.StartedAt >= s.Ritual.Duration;
        }

        void ArmDonors()
        {
            // Eligible characters inside RadiusM are recorded under their current owner; entries
            // build up across calls and are cleared only when a death is committed.
            if (State?.Stage != SacrificeStage.AwaitingBlood) return;
            var rules = Plugin.Instance.AltarSettings.Current.BloodSacrifice;
            foreach (var character in Character.GetAllCharacters())
            {
                if (!Feeding.DonorRegistry.IsEligibleDonor(character, rules.AllowTamed)) continue;
                if ((character.transform.position - transform.position).sqrMagnitude > rules.RadiusM * rules.RadiusM) continue;
                var view = character.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) _armed[view.GetZDO().m_uid] = view.GetZDO().GetOwner();
            }
        }

        /// <summary>
        /// Needs a non-null killer; sends ritual id, victim, killer and death point to be checked
        /// in OnDeathProof.
        /// </summary>
        internal void ReportDeath(ZDOID victim, Player killer, Vector3 point)
        {
            var state = State;
            if (state == null) return;
            var package = new ZPackage();
            package.Write("death");
            package.Write(state.RitualId);
            package.Write(victim);
            package.Write(killer.GetZDOID());
            package.Write(point);
            View.InvokeRPC(Rpc, package);
        }

        void OnDeathProof(long sender, ZPackage p)
        {
            if (!View.IsOwner()) return;
            var ritual = p.ReadString();
            var victim = p.ReadZDOID();
            var killerId = p.ReadZDOID();
            var point = p.ReadVector3();
            var state = State;
            if (state == null || state.RitualId != ritual || !_armed.TryGetValue(victim, out var donor) || donor != sender) return;
            var instance = ZNetScene.instance.FindInstance(killerId);
            var killer = instance != null ? instance.GetComponent<Player>() : null;
            // The killer must be a loaded player who can use the altar and passes CanSacrifice,
            // given the squared distance from the death point to the altar.
            if (killer == null || !CanInteract(killer) || !BloodAltarRules.CanSacrifice(state, killer.GetPlayerID(), (point - transform.position).sqrMagnitude, Plugin.Instance.AltarSettings.Current.BloodSacrifice.RadiusM)) return;
            if (!BloodAltarTransaction.CommitDeath(state, victim.ToString(), ZNet.instance.GetTimeSeconds())) return;
            Write(state);
            // Clearing the armed list means no further death can be committed for this ritual.
            _armed.Clear();
        }

        internal bool TransferRecovery()
        {
            // Returns true when there is nothing to move or the copy already exists; false means
            // no recovery copy could be made.
            if (_transferred || View == null || !View.IsValid() || !View.IsOwner()) return true;
            var state = State;
            if (state == null && !_corrupt) return true;
            var prefab = ZNetScene.instance.GetPrefab(RecoveryPrefab);
            if (prefab == null) return false;
            var recovery = Instantiate(prefab, transform.position, Quaternion.identity).GetComponent<BloodAltarInteraction>();
            if (recovery?.View == null || !recovery.View.IsValid()) return false;
            // A refund is started only for an uncommitted ritual with no operation in flight.
            if (state != null && !state.Committed && state.Operation == null) BloodAltarTransaction.BeginRefund(state);
            // A record that failed to parse is copied as its raw string, unchanged.
            recovery.View.GetZDO().Set(StateKey, state?.Serialize() ?? _raw);
            recovery.View.GetZDO().Set(RecoveryPrefab, true);
            _transferred = true;
            return true;
        }
    }
}
