/*
 * Drives the running game frame by frame to check coffins, day sleep for vampires, the Heart of
 * Darkness as fire and comfort, and the trophy stand. Each test moves the local player to a fixed
 * spot with Stand, then places prefabs with Place or PlaceFromHammer and sets the clock with
 * SetDayFraction. It acts through Use or Offer, which aim the player's view, press a key or use an
 * item, and return the text the game showed. Every test ends in Leave, which gets the player out
 * of bed, waits out a time skip, destroys what was placed and restores the day fraction, so the
 * next test starts from the same shared game state.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Vampirizm.Building;
using Vampirizm.Core;
using Vampirizm.Hunts;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Coffins, vampire day sleep, the Heart of Darkness and the trophy stand, played in the stand-in game.</summary>
    public class SleepFurnitureTests
    {
        /// <summary>
        /// Every test places its objects a few metres from this point, and the drop cleanup
        /// measures from it. Anything left here afterwards would count as a nearby fire, comfort
        /// piece or ward in the next test.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(600f, 35f, 600f);

        [Fact]
        public void VampireWakesInACoffinWithItsBloodUnderTheClosedLid()
        {
            VampireController vampire = TestGame.Vampire();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            GameObject coffin = PlaceFromHammer("VampirizmWoodenCoffin", Spot + Vector3.forward * 2f, "Wood 7");
            // The fire pit two metres away is the fire the bed needs. Without it the game refuses
            // sleep with its no-fire message, as the heart tests show.
            GameObject fire = Place("fire_pit", Spot + Vector3.right * 2f);
            try
            {
                // A fraction of 0.9 lies past the 0.75 point where SleepRulesTests shows the
                // day-sleep window ends, so this is a night sleep.
                SetDayFraction(0.9f);
                Use(coffin);
                // AttachedTo must return the very coffin the player used, not just some coffin.
                Assert.Same(coffin.GetComponent<CoffinBed>(), CoffinBed.AttachedTo(player));
                Assert.True(player.IsSleeping());
                float blood = vampire.State.Blood;
                // SleepThrough gathers every message shown until the player wakes. The reward is
                // then checked in that text and in the state, with one unit of slack for the drain
                // while frames pass.
                string shown = SleepThrough();
                Assert.Contains("+15 blood", shown);
                Assert.True(vampire.State.Blood > blood + 14f);
                Assert.DoesNotContain("Good evening", shown); // woken in the morning
                // After waking, the lid must be back at its closed local rotation, within one
                // degree.
                Assert.True(Quaternion.Angle(coffin.GetComponent<CoffinBed>().Lid.localRotation, Quaternion.identity) < 1f);
            }
            finally { Leave(fraction, coffin, fire); }
        }

        [Fact]
        public void VampiresInBedByDaySleepToDuskAndAreGreeted()
        {
            TestGame.Vampire();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            GameObject bed = Place("bed", Spot + Vector3.forward * 2f);
            GameObject fire = Place("fire_pit", Spot + Vector3.right * 2f);
            try
            {
                // A fraction of 0.3 is inside the day-sleep window, so the bed is only usable
                // because the player is a vampire.
                SetDayFraction(0.3f);
                // The player must be known as a vampire before the bed is used, or the day-sleep
                // refusal seen in the human test would apply.
                Engine.Step(55); // the vampire flag reaches the player's ZDO
                Use(bed);
                Assert.True(player.IsSleeping());
                string shown = SleepThrough();
                Assert.Contains("Good evening. The sun has set.", shown);
                // A day sleep ends at SleepRules.DuskFraction, compared to two decimals, rather
                // than at morning.
                Assert.Equal(SleepRules.DuskFraction, EnvMan.instance.GetDayFraction(), 2);
            }
            finally { Leave(fraction, bed, fire); }
        }

        [Fact]
        public void HeartOfDarknessIsAFireForAVampiresBedRestAndComfort()
        {
            TestGame.Vampire();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            // The heart is placed three metres east and no fire pit is placed, so it alone has to
            // count as the fire.
            GameObject heart = PlaceFromHammer(HeartOfDarkness.PrefabName, Spot + Vector3.right * 3f, "Stone 5", "Ruby 1", "SurtlingCore 1");
            GameObject bed = Place("bed", Spot + Vector3.forward * 2f);
            // With the roof giving shelter and the heart counting as fire, the Resting effect can
            // start within two frames.
            GameObject roof = Roof();
            try
            {
                SetDayFraction(0.9f);
                Engine.Step(2);
                Assert.True(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting));
                // The heart must also appear among the comfort pieces near the player.
                Assert.Contains(heart.GetComponent<Piece>(), SE_Rested.GetNearbyComfortPieces(player.transform.position));
                Use(bed);
                // InBed rather than IsSleeping is checked: the point is that the bed accepts the
                // heart as its fire.
                Assert.True(player.InBed());
            }
            finally { Leave(fraction, heart, bed, roof); }
        }

        [Fact]
        public void TrophyStandShowsAMountedTrophyUprightScaledAndLit()
        {
            // A human is used because mounting trophies does not depend on being a vampire.
            TestGame.Human();
            Player player = Stand();
            GameObject stand = PlaceFromHammer("vampirizm_trophy_stand", Spot + Vector3.forward * 2f, "Stone 3", "Ectoplasm 1");
            try
            {
                ItemDrop.ItemData trophy = Give("TrophyBjorn");
                Offer(stand, trophy);
                // After the offer the stand holds the trophy, and the item has left the inventory.
                Assert.Equal("TrophyBjorn", stand.GetComponent<ItemStand>().GetAttachedItem());
                Assert.DoesNotContain(trophy, player.GetInventory().GetAllItems());
                Transform shown = stand.GetComponent<ItemStand>().m_attachOther.GetChild(0);
                // The expected turn is the Euler turn (-90, 180, 0) followed by a further 180
                // degrees about Y. A tolerance of one degree absorbs float noise.
                Quaternion upright = Quaternion.Euler(-90f, 180f, 0f) * Quaternion.Euler(0f, 180f, 0f);
                Assert.True(Quaternion.Angle(upright, shown.localRotation) < 1f);
                // Here 0.55 / 0.3 is about 1.8333, checked to three decimals.
                Assert.Equal(0.55f / 0.3f, shown.localScale.x, 3); // the 0.3 m box grows to the 0.55 m floor
                // Passing true lets the search find the light even on an inactive child. A mounted
                // trophy must have switched it on.
                Assert.True(stand.GetComponentInChildren<Light>(true).enabled);
            }
            finally { Leave(EnvMan.instance.GetDayFraction(), stand); }
        }

        // ---- refusals and bounds ----

        [Fact]
        public void CoffinTurnsHumansAwayAndComfortsOnlyVampires()
        {
            // Starting as a human checks the coffin's refusal first. The same controller is
            // converted later to compare comfort at one spot.
            VampireController controller = TestGame.Human();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            GameObject coffin = PlaceFromHammer("VampirizmVampireCoffin", Spot + Vector3.forward * 2f, "ElderBark 7", "Iron 4", "Chain 2");
            GameObject fire = Place("fire_pit", Spot + Vector3.right * 2f);
            try
            {
                SetDayFraction(0.9f);
                // The hover text opens with the coffin's name on a line of its own.
                Assert.StartsWith("Vampire's coffin\n", coffin.GetComponent<Bed>().GetHoverText());
                Assert.Contains("Only vampires can rest in a coffin.", Use(coffin));
                Assert.False(player.InBed());
                // Comfort is measured as a human and again after Convert, with nothing moved. The
                // coffin must add exactly 5 only once the player is a vampire.
                int human = SE_Rested.CalculateComfortLevel(player);
                controller.Convert();
                Assert.Equal(human + 5, SE_Rested.CalculateComfortLevel(player));
            }
            finally { Leave(fraction, coffin, fire); }
        }

        [Fact]
        public void DaySleepWaitsForHumansAndBloodHunts()
        {
            VampireController controller = TestGame.Human();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            GameObject bed = Place("bed", Spot + Vector3.forward * 2f);
            GameObject fire = Place("fire_pit", Spot + Vector3.right * 2f);
            // A peer with a made-up id stands for a second client, so the sleep check sees a
            // second player.
            var peer = new ZNetPeer { m_uid = 777L };
            // The remote character's ZDO, under a name that spawns no second Player here.
            ZDO other = ZDOMan.instance.CreateNewZDO(Spot, "RemoteCharacter".GetStableHashCode());
            // The private static Rounds map is reached by reflection so the test can plant a hunt
            // round and take it out again. The non-generic IDictionary view lets it add and remove
            // entries without naming the field's declared type.
            IDictionary rounds = (IDictionary)typeof(BloodHuntServer).GetField("Rounds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            try
            {
                SetDayFraction(0.3f);
                Assert.Contains("$msg_cantsleep", Use(bed)); // humans don't sleep by day
                controller.Convert();
                // After Convert the frames run on until the player is known as a vampire, as in
                // the dusk test.
                Engine.Step(55);
                // A human in bed on another machine keeps the day going.
                other.Set(ZDOVars.s_inBed, true);
                // Pointing the peer's character id at the remote ZDO, which is marked in bed,
                // makes that ZDO count as another player lying in bed.
                peer.m_characterID = other.m_uid;
                ZNet.instance.AddPeer(peer);
                Use(bed);
                // Getting into bed still succeeds. Only the sleep and the time skip are held back.
                Assert.True(player.InBed());
                Assert.False(player.IsSleeping() || EnvMan.instance.IsTimeSkipping());
                // The peer is removed here so that in the next check only the hunt round can block
                // sleep.
                ZNet.instance.Disconnect(peer);
                // A blood hunt holding the night stops any sleep.
                rounds[4242L] = new HuntRound { Hunter = 4242L, State = new HuntSnapshot { Id = "night-hunt", Phase = HuntPhase.Active, Remaining = 600f } };
                // At night, with an active round that has 600 s left, three frames give the sleep
                // check time to run, and it must still refuse.
                SetDayFraction(0.9f);
                Engine.Step(3);
                Assert.False(player.IsSleeping() || EnvMan.instance.IsTimeSkipping());
                // Once the round is removed and BloodHuntServer.Save has run, sleep starts within
                // two frames. This shows the round was the only thing holding it back.
                rounds.Remove(4242L);
                BloodHuntServer.Save();
                Engine.Step(2);
                Assert.True(player.IsSleeping());
            }
            finally
            {
                // The cleanup repeats the disconnect and the round removal, so a failed assertion
                // midway leaves no peer, ZDO or hunt round behind.
                ZNet.instance.Disconnect(peer);
                ZDOMan.instance.DestroyZDO(other);
                rounds.Remove(4242L);
                Leave(fraction, bed, fire);
            }
        }

        [Fact]
        public void HeartWarmsOnlyVampiresWithinSixMetres()
        {
            VampireController controller = TestGame.Human();
            Player player = Stand();
            float fraction = EnvMan.instance.GetDayFraction();
            // Plain Place is used because the heart's costs are already checked in the hammer
            // test.
            GameObject heart = Place(HeartOfDarkness.PrefabName, Spot + Vector3.right * 3f);
            GameObject bed = Place("bed", Spot + Vector3.forward * 2f);
            GameObject roof = Roof();
            try
            {
                SetDayFraction(0.9f);
                Engine.Step(2);
                // For a human the heart counts for nothing. There is no Resting effect, it is not
                // a comfort piece, and the bed reports no fire.
                Assert.False(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting));
                Assert.DoesNotContain(heart.GetComponent<Piece>(), SE_Rested.GetNearbyComfortPieces(player.transform.position));
                Assert.Contains("$msg_bednofire", Use(bed));
                controller.Convert();
                // Moving the heart 6.1 m east of the bed puts it just past six metres. Even for a
                // vampire the bed then reports no fire and stays empty.
                heart.transform.position = bed.transform.position + Vector3.right * 6.1f;
                Assert.Contains("$msg_bednofire", Use(bed));
                Assert.False(player.InBed());
            }
            finally { Leave(fraction, heart, bed, roof); }
        }

        [Fact]
        public void TrophyStandRefusesOtherItemsAnOccupiedStandAndStrangersInAWard()
        {
            TestGame.Human();
            Player player = Stand();
            GameObject stand = Place("vampirizm_trophy_stand", Spot + Vector3.forward * 2f);
            ItemStand itemStand = stand.GetComponent<ItemStand>();
            // This object only becomes a ward later, when its components are added. It is still
            // destroyed in Leave if the test fails earlier.
            var ward = new GameObject("guard_stone");
            try
            {
                ItemDrop.ItemData wood = Give("Wood");
                // Wood is not a trophy, so the stand refuses it with the game's cannot-attach
                // message.
                Assert.Contains("$piece_itemstand_cantattach", Offer(stand, wood));
                // The moose trophy is kept back for the ward check at the end.
                ItemDrop.ItemData second = Give("TrophyMoose");
                Offer(stand, Give("TrophyUlv"));
                Assert.DoesNotContain("[Center]", Offer(stand, wood)); // an occupied stand refuses without a word
                Assert.Equal("TrophyUlv", itemStand.GetAttachedItem());
                // The refused wood must still be in the inventory.
                Assert.Contains(wood, player.GetInventory().GetAllItems());
                // DropItem empties the stand, and one frame later its light is off again.
                itemStand.DropItem();
                Engine.Step(1);
                Assert.False(stand.GetComponentInChildren<Light>(true).enabled);
                // The ward is built by hand at the test spot and enabled. The next offer must be
                // refused with the no-access message, and the stand stays empty.
                ward.transform.position = Spot;
                ward.AddComponent<ZNetView>();
                ward.AddComponent<Piece>();
                ward.AddComponent<PrivateArea>().SetEnabled(true);
                Assert.Contains("$piece_noaccess", Offer(stand, second));
                Assert.False(itemStand.HaveAttachment());
            }
            finally
            {
                // Cleanup takes back the leftover wood and moose trophy by their item tokens. It
                // then destroys the dropped Ulv trophy and any other drop within 5 m of the spot.
                player.GetInventory().RemoveItem("$item_wood", 1);
                player.GetInventory().RemoveItem("$item_trophymoose", 1);
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (Vector3.Distance(drop.transform.position, Spot) < 5f) ZNetScene.instance.Destroy(drop.gameObject);
                // The ward has a ZNetView, so Leave destroys it through ZNetScene.
                Leave(EnvMan.instance.GetDayFraction(), stand, ward);
            }
        }

        // ---- helpers ----

        /// <summary>The local player standing at the test spot, looking north, out of any bed.</summary>
        private static Player Stand()
        {
            Player player = Player.m_localPlayer;
            // AttachStop ends any bed or seat left over from an earlier test before the player is
            // moved.
            player.AttachStop();
            player.transform.position = Spot;
            player.transform.rotation = Quaternion.identity;
            player.SetLookDir(Vector3.forward);
            // Clearing the wake-up time and the Rested effect keeps the last test's sleep from
            // carrying into this one.
            player.m_wakeupTime = 0d;
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            return player;
        }

        /// <summary>Builds a piece the Hammer offers under Furniture, checking its costs ("Wood 7", ...).</summary>
        private static GameObject PlaceFromHammer(string name, Vector3 position, params string[] costs)
        {
            // The Hammer's piece table lists every buildable piece.
            PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Single throws if the name is absent or listed twice, so a missing or duplicate
            // registration fails here.
            Piece piece = hammer.m_pieces.Single(p => p != null && p.name == name).GetComponent<Piece>();
            Assert.Equal(Piece.PieceCategory.Furniture, piece.m_category);
            // Costs are compared in order as "item amount" strings, so the params list must follow
            // the piece's resource order.
            Assert.Equal(costs, piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            return Place(name, position);
        }

        private static GameObject Place(string name, Vector3 position)
        {
            GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(name), position, Quaternion.identity);
            // One frame lets the new object's components start before the test uses it.
            Engine.Step(1);
            return placed;
        }

        /// <summary>A roof over the test spot, so the player is sheltered.</summary>
        private static GameObject Roof()
        {
            var roof = new GameObject("roof");
            roof.transform.position = Spot + Vector3.up * 4f;
            // A thin 4 by 4 m collider, 4 m above the spot, is all the shelter check needs
            // overhead.
            roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
            return roof;
        }

        private static ItemDrop.ItemData Give(string name)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            inventory.AddItem(ObjectDB.instance.GetItemPrefab(name), 1);
            // The last matching entry is taken as the item just added, so the caller gets the item
            // to offer.
            return inventory.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name);
        }

        /// <summary>Moves the clock forward to the fraction of the next day.</summary>
        private static void SetDayFraction(float fraction)
        {
            double day = EnvMan.instance.m_dayLengthSec, time = ZNet.instance.GetTimeSeconds();
            // Floor(time / day) + 1 is the index of the next day, so the clock always moves
            // forward. For example, with a 1200 s day at 3000 s and fraction 0.9, the result is (2
            // + 1 + 0.9) × 1200 = 4680 s.
            ZNet.instance.SetNetTime((Math.Floor(time / day) + 1 + fraction) * day);
        }

        private static void LookAt(GameObject target)
        {
            Player player = Player.m_localPlayer;
            // The view points from the eye to 0.1 m above the target's pivot. One frame then lets
            // the hover target update before any input.
            player.SetLookDir(target.transform.position + Vector3.up * 0.1f - player.GetEyePoint());
            Engine.Step(1);
        }

        /// <summary>Looks at the target and presses the Use key; returns what the game showed.</summary>
        private static string Use(GameObject target) => TestGame.Shown(() =>
        {
            LookAt(target);
            // The button is held for one frame, then released. Two more frames let the interaction
            // finish and its message appear.
            ZInput.SetButton("Use", true);
            Engine.Step(1);
            ZInput.SetButton("Use", false);
            Engine.Step(2);
        });

        /// <summary>Looks at the target and uses the item from the hotbar; returns what the game showed.</summary>
        private static string Offer(GameObject target, ItemDrop.ItemData item) => TestGame.Shown(() =>
        {
            LookAt(target);
            // The item is used while the view rests on the stand, and one frame lets the attach or
            // refusal happen.
            Player.m_localPlayer.UseItem(null, item, false);
            Engine.Step(1);
        });

        /// <summary>Steps until the player wakes; returns what the game showed.</summary>
        private static string SleepThrough() => TestGame.Shown(() => StepWhile(() => Player.m_localPlayer.IsSleeping()));

        /// <summary>Steps coarse frames (a slow machine: the 12 s skip takes 60) while the condition holds.</summary>
        private static void StepWhile(Func<bool> condition)
        {
            float step = Time.fixedDeltaTime;
            // Each frame covers 0.2 s of game time, so at most 80 frames give up after 16 s. The
            // finally block restores the original step even if a frame throws.
            Time.fixedDeltaTime = 0.2f;
            try { for (int i = 0; i < 80 && condition(); i++) Engine.Step(1); }
            finally { Time.fixedDeltaTime = step; }
        }


        /// <summary>Gets the player out of bed, lets a running time skip end, removes the objects and puts the time of day back.</summary>
        private static void Leave(float fraction, params GameObject[] placed)
        {
            Player player = Player.m_localPlayer;
            // The player leaves the bed first, so that no new sleep starts while the time skip
            // winds down.
            player.AttachStop();
            // Messages shown while the skip ends are collected and thrown away.
            TestGame.Shown(() => { StepWhile(() => EnvMan.instance.IsTimeSkipping()); Engine.Step(1); });
            foreach (GameObject go in placed)
                if (go != null && go.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(go);
                else if (go != null) UnityEngine.Object.Destroy(go);
            // Restoring the fraction moves the clock forward to that point of the next day, never
            // back.
            SetDayFraction(fraction);
            player.m_wakeupTime = 0d;
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectRested, true);
            Engine.Step(1);
        }
    }
}
