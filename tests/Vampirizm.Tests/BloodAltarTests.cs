/*
 * Tests the blood altar build piece in a running test game: its prefab and hammer recipe, Use and
 * Shift+Use, a trophy offering that waits for gold and then a kill, the refusals, and refunds
 * after the altar is destroyed. Each test starts with Fresh, places an altar the player looks at
 * with Place, and drives input and frames through Press, Offer and Engine.Step. Every test ends in
 * Cleanup, which clears and destroys the altar and any recovery objects, so no offering carries
 * over into the next test. Inventory checks go through Count, which adds up stacks by drop prefab
 * name.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Core;
using Vampirizm.Hunts;
using Xunit;

namespace Vampirizm.Tests
{
    public class BloodAltarTests
    {
        /// <summary>
        /// Uid of the joined second client; JoinClient, RunOnPeer and LeaveClient must all use the
        /// same value.
        /// </summary>
        private const long GuestUid = 2L;

        [Fact]
        public void AltarPieceIsAStrippedWorkbenchOnTheHammerWithItsRecoveryPrefab()
        {
            // Starts the test game so the ZNetScene and ObjectDB singletons exist before prefabs
            // are looked up.
            TestGame.Start();
            GameObject prefab = ZNetScene.instance.GetPrefab(BloodAltar.PrefabName);
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece piece = prefab.GetComponent<Piece>();
            Assert.Contains(prefab, hammer.m_pieces);
            Assert.Equal("Crafting", piece.m_category.ToString());
            // The recipe is compared as an ordered "name:amount" list, so reordering the
            // requirements fails the test even when the totals are the same.
            Assert.Equal("Stone:10,Ruby:5,SurtlingCore:4,VampirizmRune:1",
                string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)));
            // The piece has no CraftingStation component and needs no station to be built.
            Assert.Null(prefab.GetComponent<CraftingStation>());
            Assert.Null(piece.m_craftingStation);
            Assert.False(prefab.GetComponent<WearNTear>().m_burnable);
            Assert.NotNull(prefab.GetComponent<BloodAltarInteraction>());
            // The recovery prefab must be persistent because it carries a refunding offering after
            // the altar itself is gone, as the destruction test shows.
            GameObject recovery = ZNetScene.instance.GetPrefab(BloodAltarInteraction.RecoveryPrefab);
            Assert.True(recovery.GetComponent<ZNetView>().m_persistent);
            Assert.NotNull(recovery.GetComponent<BloodAltarInteraction>());
        }

        [Fact]
        public void UseOpensTheHuntMenuAndShiftUseCancelsTheOfferingIntoARefund()
        {
            VampireController vampire = Fresh();
            BloodAltarInteraction altar = Place();
            try
            {
                Assert.Contains("Ready for sacrifice", altar.GetHoverText());
                // Plain Use opens the menu, and it is closed again so the ward check below starts
                // with the menu closed.
                Press(false);
                Assert.True(BloodHuntMenu.IsOpen);
                BloodHuntMenu.Close();
                // Inside another player's enabled ward the altar only shows its state.
                var ward = new GameObject("ward");
                ward.transform.position = altar.transform.position;
                ward.AddComponent<ZNetView>();
                ward.AddComponent<Piece>();
                ward.AddComponent<PrivateArea>().SetEnabled(true);
                // The message shown by the press inside the ward is captured, and the ward is
                // destroyed at once so it cannot block the offering that follows.
                string shown = TestGame.Shown(() => Press(false));
                UnityEngine.Object.DestroyImmediate(ward);
                Assert.False(BloodHuntMenu.IsOpen);
                Assert.Contains("Ready for sacrifice", shown);
                // The offering takes the whole stack: the two trophies leave the inventory, and
                // Count drops to 0 below.
                Offer("TrophyUlv", 2);
                string hover = altar.GetHoverText();
                foreach (string part in new[] { "Cheer Gods with gold", "Tester", "2 × ", "+2% run speed", "Gold: 0 / 20", "Shift + " })
                    Assert.Contains(part, hover);
                Assert.Equal(0, Count("TrophyUlv"));
                // Shift+Use cancels the offering. Three frames let the refund arrive: both
                // trophies come back, the altar state is null and the player's ActiveRitual
                // reservation is cleared.
                Press(true);
                Engine.Step(3);
                Assert.Equal(2, Count("TrophyUlv"));
                Assert.Null(altar.State);
                Assert.Null(vampire.State.Sacrifices.ActiveRitual);
            }
            finally { Cleanup(altar); }
        }

        [Fact]
        public void OfferingPaidAndSealedByAKillGrantsTheRewardAfterTheRitual()
        {
            VampireController vampire = Fresh();
            Player player = Player.m_localPlayer;
            BloodAltarInteraction altar = Place();
            Character boar = null;
            try
            {
                Offer("TrophyUlv", 2);
                // After the trophies are accepted, the offering waits for gold before it needs
                // blood.
                Assert.Equal(SacrificeStage.AwaitingGold, altar.State.Stage);
                // While a payment is in flight, another client's "consumed" report that names itself
                // as the recipient settles nothing; the owner's next tick rejects that payment.
                BloodAltarState inFlight = altar.State;
                // BeginPayment puts a pending operation with a random id and an amount of 20 into
                // the state, and Write publishes it so the forged report can refer to it.
                BloodAltarTransaction.BeginPayment(inFlight, Guid.NewGuid().ToString("N"), 20);
                altar.Write(inFlight);
                Player guest = ZNet.JoinClient(GuestUid, "Guest", altar.transform.position + Vector3.right * 2f);
                try
                {
                    // The report is built by hand: the "consumed" verb, the serialized state
                    // naming the guest as recipient, and a true flag, sent from the guest's peer.
                    inFlight.Recipient = guest.GetPlayerID();
                    var report = new ZPackage();
                    report.Write("consumed");
                    report.Write(inFlight.Serialize());
                    report.Write(true);
                    ZNet.RunOnPeer(GuestUid, () => altar.View.InvokeRPC(BloodAltarInteraction.Rpc, report));
                    Assert.Equal(0, altar.State.GoldPaid);
                    Assert.NotNull(altar.State.Operation);
                }
                finally { ZNet.LeaveClient(GuestUid); }
                // Two frames let the owner's tick reject the pending payment, which clears
                // Operation.
                Engine.Step(2);
                Assert.Null(altar.State.Operation);
                // Using a 50-coin stack pays the 20 gold due: 50 - 20 = 30 coins stay in the
                // inventory.
                TestGame.Shown(() => player.UseItem(null, Give("Coins", 50), false));
                Assert.Equal(30, Count("Coins"));
                Assert.Equal(SacrificeStage.AwaitingBlood, altar.State.Stage);
                // The boar spawns 3 m to the right, and one frame passes so it is live before it
                // is hit.
                boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), altar.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<Character>();
                Engine.Step(1);
                var hit = new HitData();
                // The damage is far beyond a boar's health, so one hit kills it, and the player is
                // set as attacker so the kill is credited to this player's offering.
                hit.m_damage.m_slash = 100000f;
                hit.SetAttacker(player);
                boar.Damage(hit);
                Assert.Equal(SacrificeStage.RitualPlaying, altar.State.Stage);
                // One second of lead-in, then the ritual holds the player.
                Engine.Step(75);
                Assert.True(BloodAltarRitualEffect.Locked);
                // While Locked, the player cannot attack, jumping leaves the vertical velocity
                // under 1, and dodging never starts.
                Assert.False(player.StartAttack(null, false));
                player.Jump();
                Assert.True(player.GetComponent<Rigidbody>().linearVelocity.y < 1f);
                player.Dodge(Vector3.forward);
                Assert.False(player.InDodge());
                // 220 more frames play out the ritual, and the reward message is captured as it is
                // shown.
                string shown = TestGame.Shown(() => Engine.Step(220));
                Assert.Contains("Sacrifice reward: +2% run speed (permanent)", shown);
                Assert.False(BloodAltarRitualEffect.Locked);
                // Two Ulv trophies give the 2% run speed bonus that the hover text promised, and
                // Completed counts both trophies.
                Assert.Equal(2f, vampire.State.Sacrifices.Bonus("run_speed_percent"));
                Assert.Equal(2, vampire.State.Sacrifices.Completed("TrophyUlv"));
                // The progression is written into the player's custom data under the mod's state
                // key, so it is saved with the profile.
                Assert.Contains("run_speed_percent", player.m_customData["com.syrizo.vampirizm.state"]);
                Assert.Null(altar.State);
                Assert.Null(vampire.State.Sacrifices.ActiveRitual);
            }
            finally
            {
                // Unity's null check also covers a boar that has already been destroyed, so only a
                // live one is destroyed here.
                if (boar != null) ZNetScene.instance.Destroy(boar.gameObject);
                Cleanup(altar);
            }
        }

        [Fact]
        public void OfferingsAreRefusedWithoutARecipeOverTheAllowanceOrWithAnotherRitualOrForAHuman()
        {
            VampireController vampire = Fresh();
            BloodAltarInteraction altar = Place();
            try
            {
                // Stone has no recipe entry, so it is refused as an offering.
                Assert.Contains("Use a configured trophy stack.", Offer("Stone", 3));
                // Eleven exceeds the allowance of 10 for this trophy.
                Assert.Contains("At most 10 of this trophy", Offer("TrophyUlv", 11));
                // The run speed cap is 10: with 9 earned, one more trophy fits.
                vampire.State.Sacrifices.Bonuses["run_speed_percent"] = 9f;
                Assert.Contains("At most 1 of this trophy", Offer("TrophyUlv", 2));
                // The bonuses are cleared so the reduced allowance cannot hide the next refusal.
                vampire.State.Sacrifices.Bonuses.Clear();
                // A random ritual id on the progression stands for a reservation held at another
                // altar.
                vampire.State.Sacrifices.ActiveRitual = Guid.NewGuid().ToString("N");
                Assert.Contains("reserved at another altar", Offer("TrophyUlv", 2));
                vampire.State.Sacrifices.ActiveRitual = null;
                // Cure makes the player human, which the last check relies on.
                vampire.Cure();
                Assert.Contains("Only a living vampire", Offer("TrophyUlv", 2));
                Assert.Null(altar.State);
                // Every refused stack stays in the inventory: 11 + 2 + 2 + 2 = 17 Ulv trophies.
                Assert.Equal(17, Count("TrophyUlv"));
            }
            finally { Cleanup(altar); }
        }

        [Fact]
        public void DestroyedAltarWithALiveOfferingReturnsTrophiesAndCoinsThroughItsRecoveryObject()
        {
            Fresh();
            Player player = Player.m_localPlayer;
            BloodAltarInteraction altar = Place();
            try
            {
                Offer("TrophyBjorn", 3);
                // All 12 coins go to the altar as a partial payment, so none are left.
                TestGame.Shown(() => player.UseItem(null, Give("Coins", 12), false));
                Assert.Equal(0, Count("Coins"));
                // Destroying the altar through WearNTear while an offering is live hands the
                // offering to a recovery object.
                altar.GetComponent<WearNTear>().Destroy();
                // Instances can hold destroyed entries, which is why the checks use ?. here and a
                // != null below.
                Assert.Contains(BloodAltarInteraction.Instances, a => a.Recovery && a.State?.Stage == SacrificeStage.Refunding);
                // Five frames let the recovery object return the 3 trophies and 12 coins and then
                // remove itself.
                Engine.Step(5);
                Assert.Equal(3, Count("TrophyBjorn"));
                Assert.Equal(12, Count("Coins"));
                Assert.DoesNotContain(BloodAltarInteraction.Instances, a => a != null && a.Recovery);
            }
            finally { Cleanup(altar); }
        }

        // ---- helpers ----

        /// <summary>A vampire with no sacrifices and none of the items these tests hand out.</summary>
        private static VampireController Fresh()
        {
            // The progression is replaced and the test items are removed, so Count starts from
            // zero in every test.
            VampireController vampire = TestGame.Vampire();
            vampire.State.Sacrifices = new SacrificeProgression();
            Inventory inventory = Player.m_localPlayer.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i.m_dropPrefab != null &&
                new[] { "TrophyUlv", "TrophyBjorn", "Coins", "Stone" }.Contains(i.m_dropPrefab.name)).ToList())
                inventory.RemoveItem(item);
            return vampire;
        }

        /// <summary>An altar two metres ahead of the player, who looks at it.</summary>
        private static BloodAltarInteraction Place()
        {
            Player player = Player.m_localPlayer;
            Vector3 at = player.transform.position + Vector3.forward * 2f;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(BloodAltar.PrefabName), at, Quaternion.identity);
            // The player looks 0.5 m above the altar's base, and two frames let the hover raycast
            // pick it up.
            player.SetLookDir((at + Vector3.up * 0.5f - player.GetEyePoint()).normalized);
            Engine.Step(2);
            // The assertion makes sure that later Use presses and UseItem calls land on this
            // altar.
            Assert.Equal(go.GetComponent<BloodAltarInteraction>(), player.GetHoverObject()?.GetComponentInParent<BloodAltarInteraction>());
            return go.GetComponent<BloodAltarInteraction>();
        }

        private static void Cleanup(BloodAltarInteraction altar)
        {
            // Instances is copied because destroying objects can change it. Writing null first
            // leaves no live offering on an object before it is destroyed.
            foreach (BloodAltarInteraction a in BloodAltarInteraction.Instances.ToList())
                if (a != null && (a == altar || a.Recovery)) { a.Write(null); ZNetScene.instance.Destroy(a.gameObject); }
            // Fresh runs again to remove the items the test left behind and to reset the
            // progression.
            Fresh();
            Engine.Step(1);
        }

        private static ItemDrop.ItemData Give(string prefab, int count)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            Player.m_localPlayer.GetInventory().AddItem(go, count);
            // Returns the last stack of that prefab, which UseItem then offers to the altar.
            return Player.m_localPlayer.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == go);
        }

        private static int Count(string prefab)
            => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == prefab).Sum(i => i.m_stack);

        /// <summary>Uses a stack from the hotbar while looking at the altar; returns what the game showed.</summary>
        private static string Offer(string prefab, int count)
            => TestGame.Shown(() => { Player.m_localPlayer.UseItem(null, Give(prefab, count), false); Engine.Step(2); });

        /// <summary>Presses Use (with Shift for the alternative use) for a frame.</summary>
        private static void Press(bool shift)
        {
            // Shift is held in the same frame as Use. Both are released before the last frame, so
            // the next press is a new button press.
            if (shift) Input.SetKey(KeyCode.LeftShift, true);
            ZInput.SetButton("Use", true);
            Engine.Step(1);
            ZInput.SetButton("Use", false);
            Input.SetKey(KeyCode.LeftShift, false);
            Engine.Step(1);
        }

    }
}
