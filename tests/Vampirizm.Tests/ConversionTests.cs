/*
 * Drives conversion into a vampire through the running game: the rune ritual with its time,
 * weather and shelter checks, and the bite sent to a second client. JoinGuest joins that client
 * under GuestUid in front of the local player, RunOnPeer runs code as that client, and
 * ZNet.LeaveClient must end every test that joined it. Each test saves the network time, the
 * weather or the settings it changes and puts them back in its finally block, so the next test
 * starts from the same world.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Vampirizm.Conversion;
using Vampirizm.Core;
using Vampirizm.Networking;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Becoming a vampire by the rune ritual and by another player's bite (a second client joins for it).</summary>
    public class ConversionTests
    {
        /// <summary>
        /// The one peer id used by JoinGuest, RunOnPeer and LeaveClient, so all three must use this
        /// same value.
        /// </summary>
        private const long GuestUid = 2L;

        [Fact]
        public void RuneAtAClearOpenNightConvertsConsumesTheRuneAndPlaysTheOwnersRitual()
        {
            VampireController controller = TestGame.Human();
            Player player = Player.m_localPlayer;
            // The time and weather saved here are restored in the finally block, after the guest
            // has left.
            double time = ZNet.instance.GetTimeSeconds();
            EnvSetup weather = EnvMan.instance.m_currentEnv;
            JoinGuest(player);
            try
            {
                SetNight(true);
                // A default EnvSetup has no name and is not wet, which the ritual accepts as a
                // clear sky.
                EnvMan.instance.m_currentEnv = new EnvSetup();
                // Two frames let the new time and weather take effect before anything reads them.
                Engine.Step(2);
                // Another client cannot play this player's ritual: only the owner's call starts it.
                ZNet.RunOnPeer(GuestUid, () => player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, RitualEffect.RitualRpc));
                // The guest's call left no ritual object on the player.
                Assert.Null(player.GetComponentInChildren<RitualEffect>());
                ItemDrop.ItemData rune = GiveRune(player);
                // Shown returns the messages the game displayed during the action.
                string shown = TestGame.Shown(() => player.UseItem(player.GetInventory(), rune, true));
                Assert.True(controller.State.IsVampire);
                // A successful ritual consumes the rune.
                Assert.Equal(0, player.GetInventory().CountItems(rune.m_shared.m_name));
                Assert.Contains("The rune drinks your blood. You are a vampire now.", shown);
                RitualEffect effect = player.GetComponentInChildren<RitualEffect>();
                Assert.NotNull(effect);
                // The ritual object is destroyed at once, so no later test finds it on the player.
                UnityEngine.Object.DestroyImmediate(effect.gameObject);
            }
            finally { ZNet.LeaveClient(GuestUid); EnvMan.instance.m_currentEnv = weather; ZNet.instance.SetNetTime(time); }
        }

        [Fact]
        public void RuneRefusesDayBadWeatherShelterAndAVampireAndKeepsTheRune()
        {
            VampireController controller = TestGame.Human();
            Player player = Player.m_localPlayer;
            double time = ZNet.instance.GetTimeSeconds();
            EnvSetup weather = EnvMan.instance.m_currentEnv;
            var roof = new GameObject("Roof");
            try
            {
                ItemDrop.ItemData rune = GiveRune(player);
                SetNight(false);
                // Noon of the current day is refused before the weather is checked.
                Assert.Contains("The rune answers only at night.", Use(player, rune));
                SetNight(true);
                // Mist and a wet "Clear" are both refused, so the check looks at both the name and
                // the wet flag.
                foreach (EnvSetup bad in new[] { new EnvSetup { m_name = "Misty" }, new EnvSetup { m_name = "Clear", m_isWet = true } })
                {
                    EnvMan.instance.m_currentEnv = bad;
                    // One frame lets the weather's flags follow the new EnvSetup.
                    Engine.Step(1);
                    Assert.Contains("The ritual needs a clear night sky.", Use(player, rune));
                }
                EnvMan.instance.m_currentEnv = weather;
                // A thin 4 × 4 slab 3 m above the player covers the sky above them.
                roof.transform.position = player.transform.position + Vector3.up * 3f;
                roof.AddComponent<BoxCollider>().size = new Vector3(4f, 0.2f, 4f);
                // Two frames pass after the collider is added, so the shelter check runs against a
                // world that holds it.
                Engine.Step(2);
                Assert.Contains("The ritual needs the open sky above you.", Use(player, rune));
                UnityEngine.Object.DestroyImmediate(roof);
                // Convert is called directly, so the refusal below comes from the vampire state
                // and not from the sky.
                controller.Convert();
                Assert.Contains("You are already a vampire.", Use(player, rune));
                // Every refusal above kept the one rune.
                Assert.Equal(1, player.GetInventory().CountItems(rune.m_shared.m_name));
                // Cure returns the player to human for the tests that follow.
                controller.Cure();
                Assert.False(controller.State.IsVampire);
            }
            finally
            {
                // Unity's null check is true for an object that was already destroyed, so the slab
                // destroyed in the try is not destroyed twice.
                if (roof != null) UnityEngine.Object.DestroyImmediate(roof);
                EnvMan.instance.m_currentEnv = weather;
                ZNet.instance.SetNetTime(time);
                // One frame lets the restored time and weather settle.
                Engine.Step(1);
            }
        }

        [Fact]
        public void EmptyHandedSecondaryAttackConvertsAnotherPlayerOnTheirClient()
        {
            TestGame.Vampire();
            Player player = Player.m_localPlayer;
            // With no weapon held, the secondary attack is the bite.
            player.UnequipAllItems();
            Player guest = JoinGuest(player);
            try
            {
                string shown = TestGame.Shown(() =>
                {
                    // The button is held for two frames and released, then one more frame lets the
                    // conversion reach the guest.
                    ZInput.SetButton("SecondaryAttack", true);
                    Engine.Step(2);
                    ZInput.SetButton("SecondaryAttack", false);
                    Engine.Step(1);
                });
                // Shown collects both sides: the guest's own message and the host's centre notice.
                Assert.Contains("Tester bit you. You are a vampire now.", shown);
                Assert.Contains("[Center] Guest is a vampire now.", shown);
                bool converted = false;
                // The guest's vampire state is read on its own client, where the conversion
                // happened.
                ZNet.RunOnPeer(GuestUid, () => converted = VampireController.Local.State.IsVampire);
                Assert.True(converted);
                // The host sees the guest's ZDO flag and dresses the guest's body.
                Assert.True(guest.GetComponent<ZNetView>().GetZDO().GetBool(VampireNetwork.VampireKey, false));
                // The red-eyes texture is the dressing the host applied to the guest's body model.
                Assert.Equal("VampirizmRedEyes", guest.GetComponent<VisEquipment>().m_bodyModel.sharedMaterials[0].GetTexture("_MainTex").name);
            }
            finally { ZNet.LeaveClient(GuestUid); }
        }

        [Fact]
        public void BiteReportsEveryOutcomeToTheAttacker()
        {
            VampireController controller = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            Player guest = JoinGuest(player);
            // The two bite settings are set back to true in finally, whatever an assertion left
            // them at.
            var settings = Plugin.Instance.Settings;
            ZDO guestZdo = guest.GetComponent<ZNetView>().GetZDO();
            try
            {
                settings.BiteConversion.Value = false;
                // With bite conversion off on the server, the refusal comes before any other
                // check.
                Assert.Contains("Conversion by bite is disabled on this server.", Bite(guest, player));
                settings.BiteConversion.Value = true;
                settings.AcceptBiteConversion.Value = false;
                // The guest declines bite conversion.
                Assert.Contains("Guest resisted the curse.", Bite(guest, player));
                settings.AcceptBiteConversion.Value = true;
                // The dead flag is set from the guest's client, as the owner of its ZDO.
                ZNet.RunOnPeer(GuestUid, () => guestZdo.Set(ZDOVars.s_dead, true));
                Assert.Contains("The bite did not take hold.", Bite(guest, player));
                ZNet.RunOnPeer(GuestUid, () => guestZdo.Set(ZDOVars.s_dead, false));
                // A bite in nobody's name, from too far, or from a human fails the check.
                Assert.Contains("The bite did not take hold.", TestGame.Shown(() => DrainNetwork.RequestBite(guest, ZDOID.None, "Nobody")));
                // Ten metres along x takes the attacker out of bite range; the next line moves it
                // back.
                player.transform.position += Vector3.right * 10f;
                Assert.Contains("The bite did not take hold.", Bite(guest, player));
                player.transform.position -= Vector3.right * 10f;
                // Cure makes the attacker human for one bite, and Convert then restores it.
                controller.Cure();
                Assert.Contains("The bite did not take hold.", Bite(guest, player));
                controller.Convert();
                // None of the failed bites set the guest's vampire flag.
                Assert.False(guestZdo.GetBool(VampireNetwork.VampireKey, false));

                Assert.Contains("Guest is a vampire now.", Bite(guest, player));
                Assert.True(guestZdo.GetBool(VampireNetwork.VampireKey, false));
                // A second bite on a converted guest is reported and not applied again.
                Assert.Contains("Guest is already a vampire.", Bite(guest, player));
            }
            finally
            {
                settings.BiteConversion.Value = true;
                settings.AcceptBiteConversion.Value = true;
                ZNet.LeaveClient(GuestUid);
            }
        }

        /// <summary>The bite request as the attacker's drain sends it, after a frame that syncs the attacker's ZDO.</summary>
        private static string Bite(Player guest, Player attacker)
        {
            // The changes made just before each call (position, cure, convert) reach the
            // attacker's ZDO only after a frame, and the check reads that ZDO.
            Engine.Step(1);
            return TestGame.Shown(() => DrainNetwork.RequestBite(guest, attacker.GetZDOID(), attacker.GetPlayerName()));
        }

        /// <summary>A second client joins with its character just in front of the local player, who looks at it.</summary>
        private static Player JoinGuest(Player player)
        {
            // Only the horizontal part of the facing is used, so the guest stands at the player's
            // height.
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // A sqrMagnitude at or below 0.01 means a horizontal length of at most 0.1, as when
            // looking nearly straight up or down, so world +z is used then.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            player.SetLookDir(forward);
            // 1.2 m ahead puts the guest inside bite range in the direction the player looks.
            return ZNet.JoinClient(GuestUid, "Guest", player.transform.position + forward * 1.2f);
        }

        private static ItemDrop.ItemData GiveRune(Player player)
        {
            Inventory inventory = player.GetInventory();
            // ToArray copies the list first, because RemoveItem changes the list that is being
            // walked.
            foreach (ItemDrop.ItemData old in inventory.GetAllItems().ToArray()) inventory.RemoveItem(old);
            inventory.AddItem(ObjectDB.instance.GetItemPrefab("VampirizmRune"), 1);
            // The rune is found by its drop prefab name, and the null check skips items that have
            // no drop prefab.
            return inventory.GetAllItems().Find(item => item.m_dropPrefab != null && item.m_dropPrefab.name == "VampirizmRune");
        }

        private static string Use(Player player, ItemDrop.ItemData item)
            => TestGame.Shown(() => player.UseItem(player.GetInventory(), item, true));

        /// <summary>Night at 0.9 of the current day, day at its noon.</summary>
        private static void SetNight(bool night)
        {
            // Floors the time to the start of the current day; with a 1200 s day and time 3000,
            // the day starts at 2400, so night is 3480 and noon is 3000.
            double day = Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) * EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(day + EnvMan.instance.m_dayLengthSec * (night ? 0.9 : 0.5));
        }

    }
}
