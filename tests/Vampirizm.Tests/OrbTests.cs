/*
 * Plays the Orb of Vampire in a running game: crafting it, the attack swarm, the shield, refused
 * casts, ways a shield can end, how damage is shared, and target choice. Each test calls Ready
 * first to clear the world of creatures, set the clock near the end of the day, fill the player's
 * eitr and equip a new orb. Done, called in finally, ends the swarm, puts the clock back, removes
 * the orb and destroys the creatures the test spawned. Both use s_time, so Ready has to run before
 * Done. Creatures are placed with Spawn relative to the player, who faces +z.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Vampirizm.Abilities.Orb;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>The Orb of Vampire: its recipe, the attack swarm, the shield and the rules they rest on.</summary>
    public class OrbTests
    {
        private const string Orb = "VampirizmOrb";
        /// <summary>
        /// The world time Ready saw, which Done puts back. It is static, so it holds only the most
        /// recent setup.
        /// </summary>
        private static double s_time;

        // ---- jobs ----

        [Fact]
        public void OrbIsCraftedAtTheGaldrTableWithTheStationLevelCapped()
        {
            TestGame.Start();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(Orb);
            // The item prefab must be registered with both ObjectDB and ZNetScene under the same
            // name.
            Assert.Same(prefab, ZNetScene.instance.GetPrefab(Orb));
            Recipe recipe = ObjectDB.instance.GetRecipe(prefab.GetComponent<ItemDrop>().m_itemData);
            Assert.Equal("piece_magetable", recipe.m_craftingStation.name);
            var needs = new List<string>();
            // Each requirement is written as name, amount, then the extra amount per quality
            // level.
            foreach (Piece.Requirement r in recipe.m_resources) needs.Add(r.m_resItem.name + " " + r.m_amount + "+" + r.m_amountPerLevel);
            Assert.Equal(new[] { "Ruby 10+5", "Eitr 5+5", "SurtlingCore 1+0" }, needs);
            // The recipe asks for level 2 (3 at quality 2), but the stand-in Galdr table has no
            // extensions, so it can reach level 1 only; other recipes keep their level.
            Assert.Equal(2, recipe.m_minStationLevel);
            Assert.Equal(1, recipe.GetRequiredStationLevel(1));
            Assert.Equal(1, recipe.GetRequiredStationLevel(2));
            // A second recipe at the same station with minimum level 2 still asks for 3 at quality
            // 2, so the level cap only affects the orb's own recipe.
            Recipe other = ScriptableObject.CreateInstance<Recipe>();
            other.m_item = ObjectDB.instance.GetItemPrefab("Club").GetComponent<ItemDrop>();
            other.m_craftingStation = recipe.m_craftingStation;
            other.m_minStationLevel = 2;
            Assert.Equal(3, other.GetRequiredStationLevel(2));
        }

        [Fact]
        public void AttackSwarmBitesThePreyAndBringsItsBloodHome()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready();
            // The boar stands 8 m straight ahead, inside the orb's aiming cone.
            Character boar = Spawn("Boar", new Vector3(0f, 0f, 8f));
            try
            {
                // The orb in the hand glows as it does on the ground.
                Assert.NotNull(player.GetComponentInChildren<Vampirizm.Items.OrbGlow>());
                float eitr = player.GetEitr();
                // Right after the press there are no bats yet. They appear during the next 10
                // frames, when the cast has spent 55 eitr and one point of the orb's durability
                // and has given Blood Magic experience.
                TestGame.Press("Attack", 10);
                Assert.Empty(Bats());
                Engine.Step(10);
                Assert.Equal(SwarmMode.Attack, vampire.Orb.Swarm.Mode);
                Assert.Equal(eitr - 55f, player.GetEitr(), 1);
                Assert.Equal(199f, orb.m_durability);
                Assert.True(player.GetSkillLevel(global::Skills.SkillType.BloodMagic) > 0f);
                // Seven bats at quality 1, the same base count the rules test uses.
                Assert.Equal(7, Bats().Length);
                // Bites wound the boar, it dies, and the bats that fed on it bring its blood home.

                float blood = vampire.State.Blood, wounded = 0f;
                var states = new HashSet<BatState>();
                // Runs for up to 400 frames, until the swarm has finished. While the boar lives,
                // it records the boar's health whenever it is below its maximum, and it gathers
                // every state the bats pass through.
                string shown = TestGame.Shown(() =>
                {
                    for (int i = 0; i < 400 && vampire.Orb.Swarm.Mode != SwarmMode.None; i++)
                    {
                        Engine.Step(1);
                        if (boar != null && boar.GetHealth() < boar.GetMaxHealth()) wounded = boar.GetHealth();
                        foreach (SwarmBat bat in Bats()) states.Add(bat.State);
                    }
                });
                // The last health seen while wounded lies between 0.1 and 9.9, so the boar was
                // seen hurt but alive before the bite that killed it.
                Assert.InRange(wounded, 0.1f, 9.9f);
                Assert.Superset(new HashSet<BatState> { BatState.Orbit, BatState.Dive, BatState.Return }, states);
                Assert.True(boar == null);
                // The seven returning bats bring 7 × 3 = 21 blood. The measured rise may fall a
                // little short of that.
                Assert.Contains("+21 blood", shown);
                Assert.InRange(vampire.State.Blood - blood, 20f, 21f);
                Assert.Empty(Bats());
            }
            finally { Done(vampire, orb, boar); }
        }

        [Fact]
        public void ShieldTakesCreatureHitsBitesHostilesAndTurnsIntoAnAttack()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready();
            Character neck = Spawn("Neck", new Vector3(0f, 0f, 30f));
            Character boar = Spawn("Boar", new Vector3(0f, 0f, 13f));
            // The boar stays ahead as the prey: walking up to bite the player it would drop below the orb's cone.
            boar.GetComponent<BaseAI>().enabled = false;
            try
            {
                Assert.Contains("Bats circle around you.", TestGame.Press("SecondaryAttack", 60));
                // The shield time is 200 at quality 1, less the few frames since the cast.
                Assert.InRange(vampire.Orb.Swarm.Remaining, 195f, 200f);
                SwarmBat[] bats = Bats();
                Assert.Equal(7, bats.Length);
                foreach (SwarmBat bat in bats)
                {
                    Assert.Equal(BatState.Circle, bat.State);
                    // While guarding, every bat circles between 0.5 and 4 m from the player's
                    // centre.
                    Assert.InRange((bat.Position - player.GetCenterPoint()).magnitude, 0.5f, 4f);
                }

                float health = player.GetHealth();
                // A creature's slash is taken by one bat: the player's health stays the same, and
                // exactly one bat drops below 15 health.
                player.Damage(Hit(neck, 6f)); // a bat takes a creature's hit for the player
                Assert.Equal(health, player.GetHealth());
                Assert.Single(Array.FindAll(bats, bat => bat.Character.GetHealth() < 15f));

                // The neck is moved to about 4.5 m from the player. Within 150 frames the guard
                // bats kill it, while the boar, farther off, survives.
                neck.transform.position = player.transform.position + new Vector3(2f, 0f, 4f);
                for (int i = 0; i < 150 && neck != null; i++) Engine.Step(1);
                Assert.True(neck == null);
                Assert.True(boar != null);
                // The neck's drops would stand in the line of sight to the boar.
                foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)) UnityEngine.Object.Destroy(drop.gameObject);

                // Eitr is refilled so the attack can be paid for. An attack cast during a shield
                // reuses the same seven bats, which set off toward the boar.
                Refill(player);
                Assert.Contains("Your guard bats rush at the prey.", TestGame.Press("Attack", 20));
                Assert.Equal(SwarmMode.Attack, vampire.Orb.Swarm.Mode);
                Assert.Equal(7, Bats().Length);
                Assert.All(Bats(), bat => Assert.True(bat.State == BatState.Seek || bat.State == BatState.Orbit));
            }
            finally { Done(vampire, orb, neck, boar); }
        }

        // ---- refusals and ends ----

        [Fact]
        public void RefusedCastsTellWhyAndCostNothing()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready(level: 0f);
            GameObject seat = new GameObject("OrbTestSeat");
            try
            {
                vampire.Cure();
                Assert.Contains("The orb answers only to vampire blood.", TestGame.Press("Attack", 50));
                vampire.Convert();
                // At level 0 the refusal carries the game's own eitr-required text, not an orb
                // message.
                Assert.Contains("eitrrequired", TestGame.Press("Attack", 50));
                orb.m_durability = 0f;
                Assert.Contains("The orb is drained. Repair it at a Galdr table.", TestGame.Press("Attack", 50));
                orb.m_durability = 200f;
                Skills.VampirismSkill.SetLevel(player, 50f);
                Refill(player);
                // At skill 50 the eitr bar peaks below the cost, and the message names both
                // numbers.
                Assert.Contains("The orb needs 55 eitr. Your maximum is 50.", TestGame.Press("Attack", 50));
                Skills.VampirismSkill.SetLevel(player, 60f);
                Refill(player);
                // With the bar present but below 55 after spending 50, the refusal shows nothing
                // at all.
                player.UseEitr(50f);
                Assert.Equal("", TestGame.Press("Attack", 50).Trim());
                Refill(player);
                seat.transform.position = player.transform.position;
                // Sitting in a chair counts as busy.
                player.AttachStart(seat.transform, null, false, false, false, "attach_chair", Vector3.zero);
                Assert.Contains("You can't use the orb right now.", TestGame.Press("Attack", 50));
                player.AttachStop();
                // Nothing was paid for the refused casts.
                Assert.Equal(200f, orb.m_durability);
                Assert.Equal(100f, player.GetEitr(), 1);
                Assert.Empty(Bats());

                // With no prey in the cone the bats scatter, and a shield cannot be cast meanwhile.
                Assert.Contains("No prey in sight. The bats scatter.", TestGame.Press("Attack", 50));
                Assert.Equal(7, Bats().Length);
                Assert.All(Bats(), bat => Assert.Equal(BatState.Leave, bat.State));
                Assert.Contains("Your swarm is still hunting.", TestGame.Press("SecondaryAttack", 1));
                // Once the scattered swarm is gone, no blood message appears, because no bat fed.
                string after = TestGame.Shown(() =>
                {
                    for (int i = 0; i < 250 && vampire.Orb.Swarm.Mode != SwarmMode.None; i++) Engine.Step(1);
                });
                Assert.Equal(SwarmMode.None, vampire.Orb.Swarm.Mode);
                Assert.Empty(Bats());
                Assert.DoesNotContain("blood", after);
            }
            finally { player.AttachStop(); UnityEngine.Object.Destroy(seat); Done(vampire, orb); }
        }

        [Fact]
        public void ShieldEndsWithItsTimeAndOnTeleportAndCure()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready();
            var duration = Plugin.Instance.Settings.OrbShieldDuration;
            float before = duration.Value;
            var teleporting = AccessTools.FieldRefAccess<Player, bool>("m_teleporting");
            try
            {
                // The one-second duration is set before casting, so the shield picks it up. Within
                // 40 more frames the bats leave with their message.
                duration.Value = 1f;
                TestGame.Press("SecondaryAttack", 30);
                Assert.Equal(SwarmMode.Shield, vampire.Orb.Swarm.Mode);
                Assert.Contains("Your guard bats fly away.", TestGame.Shown(() => Engine.Step(40)));
                Assert.Equal(SwarmMode.None, vampire.Orb.Swarm.Mode);
                Assert.All(Bats(), bat => Assert.Equal(BatState.Leave, bat.State));
                duration.Value = before;

                // Ending with true clears the last swarm before the next cast.
                vampire.Orb.End(true);
                Refill(player);
                TestGame.Press("SecondaryAttack", 45);
                Assert.Equal(SwarmMode.Shield, vampire.Orb.Swarm.Mode);
                // The private teleport flag is set for one frame through a field reference. That
                // alone ends the shield and sends the bats away.
                teleporting(player) = true;
                Engine.Step(1);
                teleporting(player) = false;
                Assert.Equal(SwarmMode.None, vampire.Orb.Swarm.Mode);
                Assert.All(Bats(), bat => Assert.Equal(BatState.Leave, bat.State));

                vampire.Orb.End(true);
                Refill(player);
                TestGame.Press("SecondaryAttack", 45);
                Assert.Equal(SwarmMode.Shield, vampire.Orb.Swarm.Mode);
                // Curing ends the shield at once. All seven bats are still there, each leaving.
                vampire.Cure();
                Assert.Equal(SwarmMode.None, vampire.Orb.Swarm.Mode);
                Assert.Equal(7, Bats().Length);
                Assert.All(Bats(), bat => Assert.Equal(BatState.Leave, bat.State));
            }
            finally { duration.Value = before; teleporting(player) = false; Done(vampire, orb); }
        }

        [Fact]
        public void ShieldBatsTakeTheAbsorbedShareOfCreatureHitsOnly()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready();
            Character neck = Spawn("Neck", new Vector3(0f, 0f, 30f));
            var absorb = Plugin.Instance.Settings.OrbShieldAbsorb;
            float before = absorb.Value;
            try
            {
                TestGame.Press("SecondaryAttack", 60);
                // The absorbed share is changed after the shield is up, so each hit reads the
                // setting when it lands.
                absorb.Value = 0.75f;
                float health = player.GetHealth();
                // A hit with no attacker is not from a creature. The player takes all of it and no
                // bat is hurt, which gives the full damage for comparison.
                player.Damage(Hit(null, 8f));
                float full = health - player.GetHealth();
                Assert.True(full > 0f);
                Assert.Empty(Array.FindAll(Bats(), bat => bat.Character.GetHealth() < 15f));

                // A bat absorbs once per half second, so a second hit goes to another bat.
                health = player.GetHealth();
                player.Damage(Hit(neck, 8f));
                player.Damage(Hit(neck, 8f));
                // Two creature hits at once each let through 1 − 0.75 = 0.25 of the full damage,
                // 0.5 in all. A bat absorbs only once per half second, so the second hit is taken
                // by another bat.
                Assert.Equal(full * 0.5f, health - player.GetHealth(), 2);
                Assert.Equal(2, Array.FindAll(Bats(), bat => bat.Character.GetHealth() < 15f).Length);
            }
            finally { absorb.Value = before; Done(vampire, orb, neck); }
        }

        [Fact]
        public void TargetingPicksTheValidCreatureNearestTheAim()
        {
            (VampireController vampire, Player player, ItemDrop.ItemData orb) = Ready();
            var bosses = Plugin.Instance.Settings.OrbTargetBosses;
            bool before = bosses.Value;
            // The boar on the aim line is 25 m away. The near boar is 10 m out and 1.5 m to the
            // side. The side neck is about 53° off the aim. The far neck is beyond 30 m, and the
            // hare is behind the player.
            Character near = Spawn("Boar", new Vector3(1.5f, 0f, 10f));
            Character onLine = Spawn("Boar", new Vector3(0f, 0f, 25f));
            Character wide = Spawn("Neck", new Vector3(-4f, 0f, 3f));
            Character far = Spawn("Neck", new Vector3(0f, 0f, 60f));
            Character hare = Spawn("Hare", new Vector3(0f, 0f, -2f));
            try
            {
                Vector3 eye = player.GetEyePoint();
                // Arguments after the player are the eye point, the aim direction, the cone
                // half-angle and the range.
                Character Aimed() => OrbTargeting.FindInCone(player, eye, Vector3.forward, 45f, 30f);
                // The creature nearest the aim line wins over a closer one that is off the line. A
                // boss is still chosen until the boss setting is switched off.
                Assert.Same(onLine, Aimed());
                onLine.m_boss = true;
                Assert.Same(onLine, Aimed());
                bosses.Value = false;
                Assert.Same(near, Aimed());
                // The near boar lies about 8.5° off the aim (1.5 m to the side over 10 m), so a
                // 15° cone keeps it and an 8° cone finds nothing. A zero direction finds nothing
                // at all.
                Assert.Same(near, OrbTargeting.FindInCone(player, eye, Vector3.forward, 15f, 30f));
                Assert.Null(OrbTargeting.FindInCone(player, eye, Vector3.forward, 8f, 30f));
                Assert.Null(OrbTargeting.FindInCone(player, eye, Vector3.zero, 45f, 30f));
                Assert.Same(wide, OrbTargeting.FindInCone(player, eye, wide.GetCenterPoint() - eye, 45f, 30f));

                Vector3 centre = player.GetCenterPoint();
                // Looks within a radius of the player's centre. With the flag clear, the hare at
                // about 2 m is nearest. With it set, the hare is skipped and the neck at about 5 m
                // is chosen. A 1 m radius finds nothing.
                Assert.Same(hare, OrbTargeting.Nearest(player, centre, 8f, false));
                Assert.Same(wide, OrbTargeting.Nearest(player, centre, 8f, true));
                Assert.Null(OrbTargeting.Nearest(player, centre, 1f, false));
            }
            finally { bosses.Value = before; Done(vampire, orb, near, onLine, wide, far, hare); }
        }

        // ---- helpers ----

        /// <summary>A vampire at night, eitr full (100 at level 60), Blood Magic 0, a fresh orb in hand, looking north, no creatures.</summary>
        private static (VampireController, Player, ItemDrop.ItemData) Ready(float level = 60f)
        {
            VampireController vampire = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            // Every creature other than players is destroyed, so targets can only come from the
            // test itself. The list is copied first because it changes during the loop.
            foreach (Character left in Character.GetAllCharacters().ToArray())
                if (!(left is Player)) ZNetScene.instance.Destroy(left.gameObject);
            s_time = ZNet.instance.GetTimeSeconds();
            // Takes the start of the current day and moves to 90% of the way through it. Done
            // later restores the time saved here.
            double day = Math.Floor(s_time / EnvMan.instance.m_dayLengthSec) * EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(day + EnvMan.instance.m_dayLengthSec * 0.9);
            Skills.VampirismSkill.SetLevel(player, level);
            // Blood Magic is reset to 0, together with its accumulator, so the attack test can see
            // the skill rise after one cast.
            foreach (global::Skills.Skill skill in player.GetSkills().GetSkillList())
                if (skill.m_info.m_skill == global::Skills.SkillType.BloodMagic) skill.m_level = skill.m_accumulator = 0f;
            Refill(player);
            player.Heal(1000f, false);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(Orb), 1);
            // FindLast takes the orb just added, not one a previous test may have left in the
            // inventory.
            ItemDrop.ItemData orb = player.GetInventory().GetAllItems().FindLast(item => item.m_dropPrefab != null && item.m_dropPrefab.name == Orb);
            player.EquipItem(orb);
            // A spot of its own, clear of what other tests leave in the world.
            player.transform.position = new Vector3(-600f, 35f, 600f);
            player.transform.rotation = Quaternion.identity;
            player.SetLookDir(Vector3.forward);
            // The 0.8 s cast lock of an earlier test's cast runs out, and so does an attack, stagger or seat.
            player.AttachStop();
            Engine.Step(41);
            // Waits up to 100 frames for any attack, stagger or dodge to finish, so the first
            // press in a test is not swallowed.
            for (int i = 0; i < 100 && (player.InAttack() || player.IsStaggering() || player.InDodge()); i++) Engine.Step(1);
            return (vampire, player, orb);
        }

        /// <summary>
        /// Renews food and adds far more eitr than the bar holds, to bring it back to full.
        /// </summary>
        private static void Refill(Player player) { player.UpdateFood(0f, true); player.AddEitr(1000f); }

        /// <summary>
        /// Ends the swarm with true, puts the clock back to Ready's time, and takes the orb out of
        /// hand and inventory. Creatures already killed compare equal to null and are skipped. The
        /// last step lets the destroys take effect.
        /// </summary>
        private static void Done(VampireController vampire, ItemDrop.ItemData orb, params Character[] creatures)
        {
            vampire.Orb.End(true);
            ZNet.instance.SetNetTime(s_time);
            Player.m_localPlayer.UnequipItem(orb);
            Player.m_localPlayer.GetInventory().RemoveItem(orb);
            foreach (Character creature in creatures)
                if (creature != null) ZNetScene.instance.Destroy(creature.gameObject);
            Engine.Step(1);
        }

        /// <summary>
        /// Places a copy of the prefab at the given offset from the player, with no rotation, and
        /// returns its Character.
        /// </summary>
        private static Character Spawn(string prefab, Vector3 offset) => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
            Player.m_localPlayer.transform.position + offset, Quaternion.identity).GetComponent<Character>();

        /// <summary>
        /// Builds a slash hit that lands on the player's centre. A null attacker gives a hit that
        /// does not come from a creature.
        /// </summary>
        private static HitData Hit(Character attacker, float slash)
        {
            var hit = new HitData { m_point = Player.m_localPlayer.GetCenterPoint() };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// Every swarm bat now in the scene, in no set order.
        /// </summary>
        private static SwarmBat[] Bats() => UnityEngine.Object.FindObjectsByType<SwarmBat>(FindObjectsSortMode.None);

        /// <summary>Presses a button for one frame, steps the frames after it and returns what the game showed.</summary>
    }
}
