/*
 * Drives the plug-in's dash, invisibility, bat form and blood rage as a player would: it presses
 * the plug-in's named buttons through TestGame, steps the engine a counted number of frames, and
 * then checks the vampire's state, the player's transform, network flags and the text the game
 * showed. Every test shares Player.m_localPlayer and the plug-in's settings. Each one starts from
 * Ready and has to leave cooldowns, equipment, spawned objects and settings as it found them,
 * which the finally blocks, Temporarily and the explicit End calls take care of. Expected messages
 * are built with Text, so the checks match whatever language localization uses.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Networking;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Dash, invisibility and bat form, pressed through the game's buttons from the plug-in's start.</summary>
    public class AbilityKeyTests
    {
        /// <summary>
        /// The start position for every test. Dash, climb and flight results are measured as
        /// offsets from its z and y.
        /// </summary>
        private static readonly Vector3 Spot = new Vector3(300f, 35f, 300f);

        /// <summary>A vampire of the level with plenty of blood, at night on open ground facing +z, every ability idle and ready.</summary>
        private static VampireController Ready(float level = 60f, float blood = 1000f)
        {
            // The level is set and blood added before the loop, so only cooldowns and grounding
            // are waited for.
            VampireController v = TestGame.Vampire();
            v.SetLevel(level);
            v.AddBlood(blood);
            Player p = TestGame.Idle(Spot);
            // This waits at most 40 × 5 = 200 frames for all three cooldowns to clear and the
            // player to touch ground. If that never happens, the loop gives up and returns the
            // vampire anyway, so the test's own asserts report the failure instead of the run
            // hanging.
            for (int i = 0; i < 40 && (v.Dash.OnCooldown || v.Invisibility.OnCooldown || v.BatForm.OnCooldown || !p.IsOnGround()); i++) Engine.Step(5);
            return v;
        }

        /// <summary>Presses the plug-in's button for a frame, releases it, steps the frames and returns what the game showed.</summary>
        private static string Press(string action, int frames = 1) => TestGame.Press("Vampirizm" + action, frames);

        /// <summary>
        /// Localizes a token with the game's current language, so assertions compare against
        /// exactly what the game would display.
        /// </summary>
        private static string Text(string token) => global::Localization.instance.Localize(token);

        /// <summary>
        /// Sets a non-public instance field by reflection, for player state the game offers no
        /// setter for. If no field of that name is found, GetField returns null and the call
        /// throws.
        /// </summary>
        private static void SetPrivate(object target, string field, object value)
            => target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// The old value is restored in finally, so later tests see the original setting even when
        /// run throws.
        /// </summary>
        private static void Temporarily<T>(ConfigEntry<T> entry, T value, System.Action run)
        {
            T before = entry.Value;
            entry.Value = value;
            try { run(); } finally { entry.Value = before; }
        }

        [Fact]
        public void DashKeyCarriesThePlayerTenMetresAlongTheGroundForItsBlood()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            float blood = v.State.Blood;
            // Zero frames after the press, so the checks see the dash just started and its cost
            // just charged.
            Press("Dash", 0);
            Assert.True(v.Dash.Active);
            // Exactly one DashCost is taken, compared to one decimal place.
            Assert.Equal(blood - Plugin.Instance.Settings.DashCost.Value, v.State.Blood, 1);
            Assert.True(p.transform.Find("VampirizmDashTrail").GetComponent<ParticleSystem>().isPlaying);
            // After 12 frames the dash must be over, having moved 9.7 to 10.05 m along +z with the
            // height kept within ground level.
            Engine.Step(12);
            Assert.False(v.Dash.Active);
            Assert.InRange(p.transform.position.z - Spot.z, 9.7f, 10.05f);
            Assert.InRange(p.transform.position.y, 34.95f, 35.1f);
        }

        [Fact]
        public void DashClimbsARiseAndStopsShortOfAWall()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            // The rise is a box centred 12 m ahead and 20 m long, so it spans 2 m to 22 m ahead,
            // with its top 0.3 m above the start height.
            var rise = new GameObject("DashRise") { layer = LayerMask.NameToLayer("static_solid") };
            rise.transform.position = Spot + new Vector3(0f, 0.15f, 12f);
            rise.AddComponent<BoxCollider>().size = new Vector3(4f, 0.3f, 20f);
            // The wall's near face is 5.9 m ahead (centre 6, thickness 0.2) and it spans 0.5 to
            // 2.5 m up. The dash must end 4 to 5.5 m out, before that face, and higher than 0.25
            // m, that is, on top of the rise.
            var wall = new GameObject("DashWall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = Spot + new Vector3(0f, 1.5f, 6f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.2f);
            try
            {
                Press("Dash", 15);
                Assert.InRange(p.transform.position.z - Spot.z, 4f, 5.5f);
                Assert.True(p.transform.position.y > Spot.y + 0.25f);
            }
            finally { Object.DestroyImmediate(rise); Object.DestroyImmediate(wall); }
        }

        [Fact]
        public void DashRefusesLockedEmptyBlockedBusyAndCoolingDown()
        {
            // Level 5 is below the unlock. The expected message is formatted with the dash's name
            // and "10" as its arguments.
            VampireController v = Ready(level: 5f);
            Player p = Player.m_localPlayer;
            Assert.Contains(global::Localization.instance.Localize("$vampirizm_ability_locked", Text("$vampirizm_action_dash"), "10"), Press("Dash"));
            v = Ready(blood: 0f);
            // Draining all but 4 leaves exactly 4 blood, which this case expects to be too little
            // for a dash.
            v.State.Drain(v.State.Blood - 4f);
            Assert.Contains(Text("$vampirizm_ability_no_blood"), Press("Dash"));
            v = Ready();
            var wall = new GameObject("DashWall") { layer = LayerMask.NameToLayer("static_solid") };
            // A wall 1.1 to 1.3 m ahead and 2 m tall leaves no room to start a dash.
            wall.transform.position = Spot + new Vector3(0f, 1f, 1.2f);
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.2f);
            try { Assert.Contains(Text("$vampirizm_dash_no_room"), Press("Dash")); }
            finally { Object.DestroyImmediate(wall); }
            // A running emote counts as busy.
            Assert.True(p.StartEmote("wave"));
            Assert.Contains(Text("$vampirizm_dash_busy"), Press("Dash"));
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
            // Ready waits out any cooldown left from the earlier refusals. It does not reassign v,
            // which is still the same vampire.
            Ready();
            float blood = v.State.Blood;
            Press("Dash", 15);
            // A finished dash followed at once by a second press must be refused for cooldown,
            // with the blood charged only for the first dash.
            Assert.Contains(Text("$vampirizm_dash_cooldown"), Press("Dash"));
            Assert.Equal(blood - Plugin.Instance.Settings.DashCost.Value, v.State.Blood, 1);
        }

        [Fact]
        public void InvisibilityKeyHidesThePlayerFromMonstersAndDrainsBlood()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            // The Neck is spawned 6 m ahead facing the player. The two frames that follow let it
            // pick the player as its target before invisibility starts.
            var neck = Object.Instantiate(ZNetScene.instance.GetPrefab("Neck"), Spot + new Vector3(0f, 0f, 6f), Quaternion.LookRotation(Vector3.back)).GetComponent<MonsterAI>();
            try
            {
                Engine.Step(2);
                Assert.Equal(p, neck.GetTargetCreature());
                Assert.Contains(Text("$vampirizm_invisibility_on"), Press("Invisibility"));
                // The invisible flag is written to the player's ZDO, where other peers read it.
                Assert.True(p.GetComponent<ZNetView>().GetZDO().GetBool(VampireNetwork.InvisibleKey, false));
                float blood = v.State.Blood;
                Engine.Step(60);
                Assert.Null(neck.GetTargetCreature());
                Assert.False(neck.CanSenseTarget(p) || neck.CanSeeTarget(p) || neck.CanHearTarget(p));
                // Over 60 frames, the invisibility drain has to fall between 0.25 and 0.35 blood.
                Assert.InRange(blood - v.State.Blood, 0.25f, 0.35f);
                Assert.Contains(Text("$vampirizm_invisibility_off"), Press("Invisibility"));
                Assert.False(p.GetComponent<ZNetView>().GetZDO().GetBool(VampireNetwork.InvisibleKey, false));
                // Once the flag is cleared, the monster can see the player again.
                Assert.True(neck.CanSeeTarget(p));
                // An immediate second press falls inside the invisibility cooldown.
                Assert.Contains(Text("$vampirizm_invisibility_cooldown"), Press("Invisibility"));
            }
            finally { ZNetScene.instance.Destroy(neck.gameObject); }
        }

        [Fact]
        public void InvisibilityEndsOnHitItemUseDodgeAttackOtherAbilitiesAndEmptyBlood()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            // The cooldown is zeroed for this block only, so each cause can switch invisibility on
            // again right away.
            Temporarily(Plugin.Instance.Settings.InvisibilityCooldown, 0f, () =>
            {
                // Each case turns invisibility on, applies one cause, gives it two frames, and
                // then requires both the ability and the network flag to be off.
                void EndsOn(System.Action cause)
                {
                    Press("Invisibility");
                    Assert.True(v.Invisibility.Active);
                    cause();
                    Engine.Step(2);
                    Assert.False(v.Invisibility.Active);
                    Assert.False(VampireNetwork.IsInvisible(p));
                }
                EndsOn(() => p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1f } }));
                p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("MeadHealthMinor"), 1);
                ItemDrop.ItemData mead = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "MeadHealthMinor");
                EndsOn(() => p.UseItem(null, mead, false));
                EndsOn(() => p.Dodge(Vector3.back));
                Engine.Step(40);
                EndsOn(() => TestGame.Press("Attack", 0));
                Engine.Step(60);
                EndsOn(() => Press("Dash", 0));
                Engine.Step(20);
                EndsOn(() => Press("BatForm", 0));
                // These cases leave bat form and rage running, so they are ended here before the
                // next cause.
                v.BatForm.End(false);
                EndsOn(() => Press("BloodRage", 0));
                v.BloodRage.End();
                // The rage's 60 s cooldown would refuse the next test's rage.
                typeof(Abilities.BloodRageAbility).GetField("_clock", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(v.BloodRage, new Abilities.BloodRageRules());
                // Emptying the blood must also end invisibility.
                EndsOn(() => v.State.Drain(v.State.Blood));
            });
            Ready();
            Assert.True(p.StartEmote("wave"));
            // After the block has restored the cooldown setting, an emote makes the invisibility
            // press report unavailable.
            Assert.Contains(Text("$vampirizm_unavailable"), Press("Invisibility"));
            p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
        }

        [Fact]
        public void AnotherInvisiblePlayerLosesItsModelAndHoverName()
        {
            Ready();
            // A second Player is spawned 2 m off on x and z, with its own ID, so that it is not
            // the local player.
            Player other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Spot + new Vector3(2f, 0f, 2f), Quaternion.identity).GetComponent<Player>();
            try
            {
                other.SetPlayerID(4242L, "Other");
                var renderers = other.GetVisual().GetComponentsInChildren<Renderer>(true);
                Assert.NotEmpty(renderers);
                VampireNetwork.SetInvisible(other.GetComponent<ZNetView>(), true);
                Engine.Step(15);
                // With the other player's invisible flag set, all of its renderers, including
                // inactive children, are off and its hover name is empty.
                Assert.All(renderers, r => Assert.False(r.enabled));
                Assert.Equal("", other.GetHoverName());
                other.SetVisible(true);
                // The game's own SetVisible(true) must not bring the model back while the flag is
                // set.
                Assert.All(renderers, r => Assert.False(r.enabled));
                VampireNetwork.SetInvisible(other.GetComponent<ZNetView>(), false);
                Engine.Step(15);
                Assert.All(renderers, r => Assert.True(r.enabled));
                Assert.Equal("Other", other.GetHoverName());
            }
            finally { ZNetScene.instance.Destroy(other.gameObject); Engine.Step(1); }
        }

        private sealed class Lever : MonoBehaviour, Interactable
        {
            public int Pulled;
            public bool Interact(Humanoid user, bool hold, bool alt) { Pulled++; return true; }
            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }

        [Fact]
        public void BatFormKeyFliesAsABatAndBlocksItemsInteractionBuildingAndArmor()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            GameObject human = p.GetVisual();
            Rigidbody body = p.GetComponent<Rigidbody>();
            // A chest piece with 12 armour, used to show that bat form drops body armour to zero
            // and gives it back afterwards.
            var chest = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Chest, m_armor = 12f } };
            p.EquipItem(chest);
            Assert.Equal(12f, p.GetBodyArmor());
            Assert.Contains(Text("$vampirizm_batform_on"), Press("BatForm"));
            Assert.True(v.BatForm.Active);
            Assert.False(human.activeSelf);
            Assert.NotNull(p.transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Contains("Bat") && t.gameObject.activeInHierarchy));
            Assert.False(body.useGravity);
            Assert.True(VampireNetwork.IsBatForm(p));
            Assert.Equal(0f, p.GetBodyArmor());
            ZInput.SetButton("Jump", true);
            // Holding Jump for 25 frames must lift the bat 3 to 5 m.
            Engine.Step(25);
            ZInput.SetButton("Jump", false);
            Engine.Step(1);
            float high = p.transform.position.y;
            Assert.InRange(high - Spot.y, 3f, 5f);
            Engine.Step(25);
            // After 25 more frames with no input, the height must stay the same to two decimal
            // places, which is a hover with gravity off.
            Assert.Equal(high, p.transform.position.y, 2);
            ZInput.SetButton("Crouch", true);
            Engine.Step(10);
            ZInput.SetButton("Crouch", false);
            // Holding Crouch for 10 frames must lower it by more than 1 m.
            Assert.True(p.transform.position.y < high - 1f);
            // Forward flies where the player looks, here -x.
            p.transform.rotation = Quaternion.LookRotation(-Vector3.right);
            p.SetLookDir(-Vector3.right);
            Engine.Step(1);
            Vector3 from = p.transform.position;
            ZInput.SetButton("Forward", true);
            Engine.Step(10);
            ZInput.SetButton("Forward", false);
            Vector3 flown = p.transform.position - from;
            // Flying must move more than 1 m toward -x and less than 0.1 m on z. The vector is
            // printed if it fails.
            Assert.True(flown.x < -1f && Mathf.Abs(flown.z) < 0.1f, flown.ToString());
            float blood = v.State.Blood;
            Engine.Step(51);
            // Despite its name, perSecond is two seconds' worth of the per-minute drain, which the
            // 51 frames are expected to span. For example, 30 per minute gives a window of 1 to
            // 1.15 blood.
            float perSecond = 2f * Plugin.Instance.Settings.BatFormDrainPerMinute.Value / 60f;
            Assert.InRange(blood - v.State.Blood, perSecond, perSecond * 1.15f);

            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
            ItemDrop.ItemData club = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Club");
            // The club is unequipped first, so the UseItem below would equip it if bat form
            // allowed it.
            if (p.RightItem == club) p.UnequipItem(club);
            p.UseItem(null, club, false);
            Assert.NotEqual(club, p.RightItem);
            var lever = new GameObject("Lever").AddComponent<Lever>();
            p.Interact(lever.gameObject, false, false);
            // In bat form the lever is not pulled.
            Assert.Equal(0, lever.Pulled);
            Assert.Contains(Text("$vampirizm_batform_off"), Press("BatForm"));
            Assert.True(human.activeSelf);
            Assert.True(body.useGravity);
            Assert.False(VampireNetwork.IsBatForm(p));
            // Leaving bat form restores gravity, the model, the network flag and the chest's 12
            // armour, and lets interaction and equipping work again.
            Assert.Equal(12f, p.GetBodyArmor());
            p.Interact(lever.gameObject, false, false);
            Assert.Equal(1, lever.Pulled);
            p.UseItem(null, club, false);
            Assert.Equal(club, p.RightItem);
            // This cleanup runs only if every assert passed, because it sits outside a finally
            // block.
            p.UnequipItem(club);
            p.UnequipItem(chest);
            p.GetInventory().RemoveItem(club);
            Object.DestroyImmediate(lever.gameObject);
        }

        [Fact]
        public void BatFormBuildsNothing()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            p.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
            ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Hammer");
            p.EquipItem(hammer);
            try
            {
                // Counts every Piece in the scene, so a placed build piece shows up as an
                // increase.
                int Pieces() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length;
                Press("BatForm");
                Assert.True(v.BatForm.Active);
                int before = Pieces();
                string shown = TestGame.Press("Attack", 2);
                Assert.Equal(before, Pieces());
                // In bat form, the attack places nothing and shows no missing-requirement message
                // either, so placement was never attempted.
                Assert.DoesNotContain(Text("$msg_missingrequirement"), shown);
                Press("BatForm");
                shown = TestGame.Press("Attack", 2);
                // In human form, the same attack either places a piece or is refused for
                // materials. Either outcome proves the build was attempted.
                Assert.True(Pieces() > before || shown.Contains(Text("$msg_missingrequirement")));
            }
            finally { v.BatForm.End(false); p.UnequipItem(hammer); p.GetInventory().RemoveItem(hammer); }
        }

        [Fact]
        public void BatFormEndsWithoutBloodAndOnTeleportStaggerDeathOrSwimming()
        {
            VampireController v = Ready();
            Player p = Player.m_localPlayer;
            Temporarily(Plugin.Instance.Settings.BatFormCooldown, 0f, () =>
            {
                // Each case starts from Ready, enters bat form and applies a cause. The undo runs
                // before the asserts, so the player state is reset even when the check that
                // follows fails.
                void EndsOn(System.Action cause, System.Action undo = null)
                {
                    Ready();
                    Press("BatForm");
                    Assert.True(v.BatForm.Active);
                    cause();
                    Engine.Step(2);
                    undo?.Invoke();
                    Assert.False(v.BatForm.Active);
                    Assert.True(p.GetVisual().activeSelf);
                }
                // Leaving 0.1 blood and then stepping 55 frames lets the bat's own drain empty it.
                EndsOn(() => { v.State.Drain(v.State.Blood - 0.1f); Engine.Step(55); });
                EndsOn(() => SetPrivate(p, "m_teleporting", true), () => SetPrivate(p, "m_teleporting", false));
                EndsOn(() => SetPrivate(p, "m_staggerTimer", 1f), () => SetPrivate(p, "m_staggerTimer", 0f));
                ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
                EndsOn(() => zdo.Set(ZDOVars.s_dead, true), () => zdo.Set(ZDOVars.s_dead, false));
                float water = ZoneSystem.instance.m_waterLevel;
                // Raising the water level 5 m above the start height puts the player in water.
                EndsOn(() => ZoneSystem.instance.m_waterLevel = Spot.y + 5f, () => ZoneSystem.instance.m_waterLevel = water);
            });
            // Two frames with the cooldown setting restored, so the next test starts from a
            // settled game.
            Engine.Step(2);
        }
    }
}
