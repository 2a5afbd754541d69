/*
 * Runs the local player's side of a blood altar ritual, answering the "finish", "consume", "grant"
 * and "refund" operations that the altar passes on. Every request must name this player and world,
 * and it must agree with any receipt already stored for the ritual. "consume" checks the chosen
 * item and removes it, keeping a Base64 snapshot of it. "refund" rebuilds items from those
 * snapshots and tracks returned counts, so an interrupted refund resumes without paying twice.
 * State is saved through the controller before the altar gets a reply, and failed checks return
 * with no reply at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Configuration;
using Vampirizm.Core;

namespace Vampirizm.Networking
{
    internal static class BloodAltarNetwork
    {
        internal static void OnPlayerOperation(BloodAltarInteraction altar, string kind, BloodAltarState offer,
            ItemDrop.ItemData selected)
        {
            Player player = Player.m_localPlayer;
            VampireController controller = VampireController.Local;
            // Requests for another player or world, or while state cannot be saved, are dropped
            // without any reply.
            if (!player || !controller || offer.Recipient != player.GetPlayerID() || !controller.CanPersist || offer.WorldId != ZNet.instance.GetWorldUID()) return;
            SacrificeProgression progress = controller.State.Sacrifices;
            SacrificeReceipt receipt; progress.Receipts.TryGetValue(offer.RitualId, out receipt);
            // A stored receipt must match the incoming offer in altar, world, reward, stat and
            // count, so a reused ritual id cannot change the terms of a ritual already started.
            if (receipt != null && (receipt.Offering.AltarId != offer.AltarId || receipt.Offering.WorldId != offer.WorldId ||
                receipt.Offering.Reward != offer.Reward || receipt.Offering.Stat != offer.Stat || receipt.Offering.Count != offer.Count)) return;
            if (kind == "finish")
            {
                // Finishing needs an outcome on the receipt; a ritual with no receipt or no
                // outcome is left open.
                if (receipt?.Outcome == null) return;
                progress.Finish(offer.RitualId);
                controller.SaveState();
                altar.Reply("finished", offer, true);
                return;
            }
            if (kind == "consume")
            {
                if (offer.Operation == null) return;
                // Once an operation id is rejected it stays rejected, so a resent request gets the
                // same negative answer and is not checked again.
                if (progress.RejectedOperations.Contains(offer.Operation))
                {
                    altar.Reply("consumed", offer, false);
                    return;
                }
                bool preparing = offer.Stage == SacrificeStage.Preparing;
                // A repeat of work already done answers true and takes nothing. The preparing
                // stage is tracked by the single TrophyConsumed flag, while later stages key each
                // payment by its operation id.
                if (receipt != null && (preparing ? receipt.TrophyConsumed : receipt.Payments.ContainsKey(offer.Operation ?? "")))
                {
                    altar.Reply("consumed", offer, true);
                    return;
                }
                if (receipt?.Outcome != null) return;
                Inventory inventory = player.GetInventory();
                // Preparing takes the trophy in offer.Count; every later stage takes currency in
                // the amount offer.Payment.
                int amount = preparing ? offer.Count : offer.Payment;
                string id = preparing ? offer.Trophy : offer.Currency;
                bool valid = controller.CanChange && controller.IsActiveVampire && selected != null && selected.m_dropPrefab &&
                    inventory.ContainsItem(selected) && Utils.GetPrefabName(selected.m_dropPrefab) == id && amount > 0 && selected.m_stack >= amount &&
                    (player.transform.position - altar.transform.position).sqrMagnitude <= Mathf.Pow(Plugin.Instance.AltarSettings.Current.InteractionDistanceM, 2) &&
                    BloodAltarAccess.Check(player, altar.transform.position);
                // Preparing needs a stack of exactly the offered count. A payment needs this
                // ritual to be active, its trophy consumed, and the amount within what is still
                // owed; with GoldRequired 50 and Paid 30, at most 20 passes.
                valid &= preparing ? selected != null && selected.m_stack == amount &&
                    BloodAltarRules.CanOffer(progress, Plugin.Instance.AltarSettings.Current, offer.Trophy, amount) :
                    receipt != null && progress.ActiveRitual == offer.RitualId && receipt.TrophyConsumed &&
                    amount <= receipt.Offering.GoldRequired - receipt.Paid;
                if (!valid)
                {
                    progress.RejectedOperations.Add(offer.Operation);
                    controller.SaveState();
                    altar.Reply("consumed", offer, false);
                    return;
                }
                // The snapshot is taken before removal, so it records the item as the player held
                // it.
                string snapshot = SaveItem(selected);
                if (snapshot.Length > 262144)
                {
                    progress.RejectedOperations.Add(offer.Operation);
                    controller.SaveState();
                    altar.Reply("consumed", offer, false);
                    return;
                }
                if (preparing && !progress.Reserve(offer))
                {
                    progress.RejectedOperations.Add(offer.Operation);
                    controller.SaveState();
                    altar.Reply("consumed", offer, false);
                    return;
                }
                // The receipt is read again after Reserve rather than kept from the lookup above.
                receipt = progress.Receipts[offer.RitualId];
                inventory.RemoveItem(selected, amount);   // only now, after validation and reservation
                if (preparing) { receipt.TrophyConsumed = true; receipt.TrophyItem = snapshot; }
                else { receipt.Payments.Add(offer.Operation, amount); receipt.PaymentItems.Add(offer.Operation, snapshot); }
                controller.SaveState();
                altar.Reply("consumed", offer, true);
                return;
            }
            if (receipt == null) return;
            if (kind == "grant")
            {
                if (receipt.Outcome == "refunded" || player.IsDead() || !controller.IsActiveVampire) return;
                // Only the first grant shows the reward message; a repeated grant request is still
                // acknowledged as delivered.
                bool firstGrant = receipt.Outcome != "granted";
                if (!progress.Grant(offer)) return;   // saved BEFORE any acknowledgement
                controller.SaveState();
                if (firstGrant) player.Message(MessageHud.MessageType.Center, BloodAltarInteraction.Text("reward", BloodAltarInteraction.RewardText(offer)));
                altar.Reply("delivered", offer, true);
                return;
            }
            if (kind != "refund") return;
            if (receipt.Outcome == "granted" || player.IsDead()) return;
            // Trophies count toward the refund only if they were actually taken.
            int totalTrophies = receipt.TrophyConsumed ? receipt.Offering.Count : 0;
            Return(player, receipt.Offering.Trophy, receipt.TrophyItem, totalTrophies, receipt.TrophiesReturned,
                (value) => { receipt.TrophiesReturned = value; controller.SaveState(); });
            // GoldReturned is one running total across all payments, taken in ordinal key order.
            // For each payment, the part already returned is that total minus the earlier
            // payments. With payments 10 and 5 and GoldReturned 12, the first is done and the
            // second resumes at 2 of 5.
            int offset = 0;
            foreach (KeyValuePair<string, int> p in receipt.Payments.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                receipt.PaymentItems.TryGetValue(p.Key, out string snapshot);
                int paymentOffset = offset;
                Return(player, receipt.Offering.Currency, snapshot, p.Value, Math.Max(0, receipt.GoldReturned - offset),
                    (value) => { receipt.GoldReturned = paymentOffset + value; controller.SaveState(); });
                offset += p.Value;
                // If this payment could not be returned in full, the loop stops, so the running
                // total never skips past it.
                if (receipt.GoldReturned < offset) break;
            }
            // Until everything is back, the outcome stays open and a later refund request resumes
            // from the saved counts.
            if (receipt.TrophiesReturned != totalTrophies || receipt.GoldReturned != receipt.Paid) return;
            receipt.Outcome = "refunded"; controller.SaveState();
            altar.Reply("delivered", offer, true);
        }

        // The snapshot starts with the item data version that Return reads back.
        private static string SaveItem(ItemDrop.ItemData item)
        {
            ZPackage pack = new ZPackage(); pack.Write(110); item.Save(pack);
            // Base64 lets the binary package be stored as a string in the receipt.
            return Convert.ToBase64String(pack.GetArray());
        }

        // The returned count is saved after each added slice, so a retry never double-credits.
        private static void Return(Player player, string id, string snapshot, int total, int returned, Action<int> save)
        {
            // An unknown prefab returns nothing and leaves the counter unchanged.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            if (!prefab) return;
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            if (snapshot != null)
            {
                // Rehydrating the worn state would skip the equip callbacks, so the return is un-worn.
                ZPackage pack = new ZPackage(Convert.FromBase64String(snapshot));
                int version = pack.ReadInt();
                // A snapshot whose loaded value does not equal the stable hash of id is not
                // returned as this item.
                if (ItemDrop.ItemData.Load(pack, item, (global::Version.Item)version) != id.GetStableHashCode()) return;
            }
            item.m_stack = 1; item.m_equipped = false;   // one live item, whatever snapshot said
            while (returned < total && inventory.CanAddItem(item, 1))
            {
                ItemDrop.ItemData piece = item.Clone();
                // Each slice is at most one full stack and at least one item. With total 25, none
                // returned and a max stack of 10, the slices are 10, 10 and 5.
                int slice = Math.Min(total - returned, Math.Max(1, piece.m_shared.m_maxStackSize));
                piece.m_stack = slice;
                bool all = inventory.AddItem(piece);   // mutates the piece on partial success
                // After a partial add, piece.m_stack holds what did not fit, so the gain is the
                // slice minus that leftover.
                int gained = all ? slice : slice - piece.m_stack;
                if (gained > 0) { returned += gained; save(returned); }
                if (!all) break;
            }
        }
    }
}
