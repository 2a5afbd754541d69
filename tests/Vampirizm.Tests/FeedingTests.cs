/*
 * Covers feeding and blood upkeep in the running game: bites on nearby creatures, blood items and
 * dishes, essence jars, the bloody wine, the upkeep over time, and death. Each test builds a level
 * 60 vampire at night with Vampire, spawns creatures along +z with Spawn, and gives and uses items
 * with Give and Use. Remove and Clear put the world back, as does the finally block where a test
 * changes settings or state. At 0.02 s per frame, 50 frames are one second of game time.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Effects;
using Vampirizm.Networking;
using Xunit;
using VampirismSkill = Vampirizm.Skills.VampirismSkill;

namespace Vampirizm.Tests
{
    /// <summary>Feeding and blood upkeep: bites, blood items and dishes, essences, wine, upkeep and death.</summary>
    public class FeedingTests : IDisposable
    {
        /// <summary>
        /// The bite cooldown in force before the constructor zeroed it.
        /// </summary>
        private readonly float _cooldown;

        /// <summary>Bites end without a cooldown here, so each test bites at once; Dispose puts it back.</summary>
        public FeedingTests()
        {
            // xUnit builds a new instance for each test and disposes it afterwards, so the
            // cooldown is zeroed and restored around every test.
            TestGame.Start();
            _cooldown = Plugin.Instance.Settings.BiteCooldown.Value;
            Plugin.Instance.Settings.BiteCooldown.Value = 0f;
        }

        public void Dispose() => Plugin.Instance.Settings.BiteCooldown.Value = _cooldown;

        [Fact]
        public void BiteDrinksFromAHeldDonorUntilTheSessionEndsAndReleasesIt()
        {
            VampireController vampire = Vampire(60f);
            // A hare 1.3 m ahead, within bite range, with 100 health.
            Character hare = Spawn("Hare", 1.3f, 100f);
            try
            {
                float blood = vampire.State.Blood, xp = Xp();
                TestGame.Press("SecondaryAttack", 55);   // the grab at once, the first drink a second later
                Assert.True(vampire.State.Blood > blood + 5f);
                Assert.True(Xp() > xp);
                // The drink took health from the hare.
                Assert.True(hare.GetHealth() < 100f);
                AnimalAI ai = hare.GetComponent<AnimalAI>();
                Assert.True(DrainVictim.IsHeld(ai));
                // UpdateAI returns false while the animal is held.
                Assert.False(ai.UpdateAI(0.02f));
                // Together with the 55 frames above, 125 frames (2.5 s) have passed, more than the
                // two-second session.
                Engine.Step(70);   // the session's two seconds pass: the bite ends and frees the victim
                Assert.False(vampire.Drain.Active);
                Assert.False(DrainVictim.IsHeld(ai));
            }
            finally { Remove(hare); }
        }

        [Fact]
        public void DrainOkTickAddsTheBloodTheVictimLostAndABusyTickEndsTheBiteWithNone()
        {
            VampireController vampire = Vampire(60f);
            Character hare = Spawn("Hare", 1.3f, 100f);
            try
            {
                float blood = vampire.State.Blood;
                // 52 frames (1.04 s) cover the grab and one drink.
                TestGame.Press("SecondaryAttack", 52);
                float lost = 100f - hare.GetHealth();
                Assert.True(lost > 0f);
                // The blood gained equals the health the hare lost times BloodPerDamage; for
                // example, 8 health lost at 0.5 per point gives 4 blood.
                Assert.Equal(blood + lost * Plugin.Instance.Settings.BloodPerDamage.Value, vampire.State.Blood, 0);
                vampire.Drain.End();
                DrainVictim.Ensure(hare).Ledger.Accept(12345L, 7, 1, Time.time, 30f, 5);   // another vampire holds it
                blood = vampire.State.Blood;
                Assert.Contains("Someone else is already drinking from it.", TestGame.Press("SecondaryAttack", 3));
                Assert.False(vampire.Drain.Active);
                // The refused bite added no blood.
                Assert.Equal(blood, vampire.State.Blood, 1);
            }
            finally { Remove(hare); }
        }

        [Fact]
        public void BiteFindsNoDrinkFromANonDonorOutOfRangeOrWithFullBlood()
        {
            VampireController vampire = Vampire(60f);
            // An Ulv at 1.3 m is not a donor, and a hare at 4 m is out of range.
            foreach ((string prefab, float distance) in new[] { ("Ulv", 1.3f), ("Hare", 4f) })
            {
                Character other = Spawn(prefab, distance, 100f);
                // The refused bite leaves the creature at full health.
                try { Assert.Contains("Nothing to bite here.", TestGame.Press("SecondaryAttack", 3)); Assert.Equal(100f, other.GetHealth()); }
                finally { Remove(other); }
            }
            Character hare = Spawn("Hare", 1.3f, 100f);
            try
            {
                // Adding far more blood than the vampire can hold fills it.
                vampire.AddBlood(10000f);
                Assert.Contains("Your blood is full.", TestGame.Press("SecondaryAttack", 3));
                Assert.False(vampire.Drain.Active);
            }
            finally { Remove(hare); }
        }

        [Fact]
        public void VampireDrinksABloodItemIntoAZeroStatFoodSlot()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData meat = Give("RawMeat", 2);
            // The tooltip already shows the blood the item gives.
            Assert.Contains("+10 blood", meat.GetTooltip());
            float blood = vampire.State.Blood;
            Assert.Contains("+10 blood", Use(meat));
            Assert.Equal(blood + 10f, vampire.State.Blood, 1);
            // One of the two pieces of meat is eaten.
            Assert.Equal(1, meat.m_stack);
            Player.Food food = player.GetFoods().Find(f => f.m_name == "RawMeat");
            // The meat takes a food slot that adds no health, stamina or eitr and lasts
            // BloodFoodDuration.
            Assert.Equal(0f, food.m_health + food.m_stamina + food.m_eitr);
            Assert.Equal(Plugin.Instance.Settings.BloodFoodDuration.Value, food.m_time, 0);
            Clear();
        }

        [Fact]
        public void StewAndDishesGiveTheirBloodAndBuffsAlsoWhenPlacedOnTheTable()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            var settings = Plugin.Instance.Settings;
            float blood = vampire.State.Blood;
            Assert.Contains("+35 blood", Use(Give("VampirizmBloodyStew", 1)));
            Assert.Contains("+45 blood", Use(Give("VampirizmSeekerBloodJelly", 1)));
            // 35 + 45 = 80 blood from the two dishes, and the stew is eaten.
            Assert.Equal(blood + 80f, vampire.State.Blood, 1);
            Assert.Equal(0, player.GetInventory().CountItems("$item_vampirizm_bloody_stew"));
            // Jump is never trained here: the jelly's buff still shows on its level.
            Assert.Equal(15f, player.GetSkillLevel(global::Skills.SkillType.Jump));
            // UpdateFood recomputes the maxima with the dishes' effects, which add 20 eitr.
            player.UpdateFood(0f, true);
            Assert.Equal(settings.MaxEitr(60f) + 20f, player.GetMaxEitr(), 1);
            // A pudding placed on the table is eaten where it stands.
            GameObject placed = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("VampirizmBlackBloodPudding"),
                player.transform.position + Vector3.right * 2f, Quaternion.identity);
            // A frame lets the placed pudding settle in the world before it is eaten.
            Engine.Step(1);
            Assert.True(placed.GetComponent<ItemDrop>().Eat());
            Engine.Step(1);
            // Unity's null check is true once the eaten pudding is destroyed.
            Assert.True(placed == null);
            // 115 − 80 = 35 blood from the pudding.
            Assert.Equal(blood + 115f, vampire.State.Blood, 0);
            Assert.Contains(player.GetFoods(), f => f.m_name == "VampirizmBlackBloodPudding");
            Clear();
        }

        [Fact]
        public void FoodRefusalsKeepTheItem()
        {
            // AllowMeads is set back to true in finally, whatever an assertion left it at.
            ConfigEntry<bool> meads = Plugin.Instance.Settings.AllowMeads;
            VampireController vampire = Vampire(60f);
            try
            {
                Assert.Contains("A vampire cannot eat or drink this.", Use(Give("Cloudberry", 1)));
                meads.Value = false;
                Assert.Contains("A vampire cannot eat or drink this.", Use(Give("MeadHealthMinor", 1)));
                meads.Value = true;
                // Filled blood makes the meat the only refusal due to fullness.
                vampire.AddBlood(10000f);
                Assert.Contains("Your blood is full.", Use(Give("RawMeat", 1)));
                // As a human, the vampire dish is refused.
                TestGame.Human();
                Assert.Contains("Only vampires can consume this food.", Use(Give("VampirizmBloodyStew", 1)));
                // One stack for each of the four refused items is still there.
                Assert.Equal(4, Player.m_localPlayer.GetInventory().GetAllItems().Count);
                Assert.Empty(Player.m_localPlayer.GetFoods());
            }
            finally { meads.Value = true; Clear(); }
        }

        [Fact]
        public void EssenceJarRaisesItsCountUpToTheLimitSavesAndRaisesHealth()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            try
            {
                player.UpdateFood(0f, true);
                float health = player.GetMaxHealth();
                // Eleven jars: ten raise the count to its limit and the eleventh is refused.
                ItemDrop.ItemData jars = Give("VampirizmBloodEssenceMoose", 11);
                Use(jars);
                Assert.Equal(1, vampire.State.Essences.Count(BloodEssenceKind.Moose));
                // The count is saved in the player's custom data at once.
                Assert.Contains("\"Moose\":1", player.m_customData[Persistence.VampireSaveData.Key]);
                player.UpdateFood(0f, true);
                // One Moose essence raises maximum health by 1 %.
                Assert.Equal(health * 1.01f, player.GetMaxHealth(), 1);
                for (int i = 0; i < 9; i++) Use(jars);
                Assert.Contains("You have reached the limit for this blood essence.", Use(jars));
                Assert.Equal(10, vampire.State.Essences.Count(BloodEssenceKind.Moose));
                // 11 − 10 = 1 jar kept after the refusal.
                Assert.Equal(1, jars.m_stack);
                TestGame.Human();
                Assert.Contains("Only vampires can consume this food.", Use(jars));
            }
            finally { vampire.State.Essences = new BloodEssenceProgression(); Clear(); }
        }

        [Fact]
        public void BloodyWineGivesItsEffectWithSkillsEitrAndPerSecondGains()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            try
            {
                Use(Give("VampirizmBloodyWine", 1));
                StatusEffect wine = player.GetSEMan().GetStatusEffect(BloodyWineEffect.EffectHash);
                // The wine lasts 900 s.
                Assert.Equal(900f, wine.m_ttl);
                float magic = 0f;
                // ModifySkillLevel adds the wine's BloodMagic bonus, 15, to the zero passed in.
                player.GetSEMan().ModifySkillLevel(global::Skills.SkillType.BloodMagic, ref magic);
                Assert.Equal((20f, 15f), (player.GetSkillLevel(global::Skills.SkillType.Run), magic));
                player.UpdateFood(0f, true);
                // UpdateFood picks up the wine's extra 100 eitr.
                Assert.Equal(Plugin.Instance.Settings.MaxEitr(60f) + 100f, player.GetMaxEitr(), 1);
                player.SetHealth(10f);
                float blood = vampire.State.Blood;
                Engine.Step(51);   // one whole second of the effect
                // Health rises from 10 to 11 in that second.
                Assert.Equal(11f, player.GetHealth(), 1);
                // Blood rises by 1 less 0.05 over the same second.
                Assert.Equal(blood + 1f - 0.05f, vampire.State.Blood, 1);
            }
            finally { player.GetSEMan().RemoveStatusEffect(BloodyWineEffect.EffectHash, true); Clear(); }
        }

        [Fact]
        public void UpkeepDrainsBloodBurnsFoodFasterRegeneratesAndRaisesStats()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            var settings = Plugin.Instance.Settings;
            // A food added by hand with 100 s left, to measure how fast food burns.
            player.GetFoods().Add(new Player.Food { m_name = "Cloudberry", m_item = Give("Cloudberry", 1), m_time = 100f });
            player.GetTotalFoodValue(out float health, out float stamina, out float eitr);
            // The total eitr from food equals the vampire eitr for level 60.
            Assert.Equal(settings.MaxEitr(60f), eitr, 1);
            vampire.AddBlood(50f);
            player.GetTotalFoodValue(out float moreHealth, out float moreStamina, out _);
            // Each point of blood adds HealthPerBlood to health and StaminaPerBlood to stamina.
            Assert.Equal(health + 50f * settings.HealthPerBlood.Value, moreHealth, 1);
            Assert.Equal(stamina + 50f * settings.StaminaPerBlood.Value, moreStamina, 1);
            player.UpdateFood(0f, true);
            player.SetHealth(10f);
            // Eitr is emptied, so its refill can be measured from zero.
            player.UseEitr(player.GetEitr());
            float blood = vampire.State.Blood;
            Engine.Step(500);   // ten seconds of game time
            // Ten seconds are a sixth of a minute, so a drain of 6 per minute would remove 1.
            Assert.Equal(blood - settings.DrainPerMinute.Value / 6f, vampire.State.Blood, 1);
            // The food burns FoodBurnMultiplier seconds per second; at a multiplier of 2, 100 − 20
            // = 80 s would be left.
            Assert.Equal(100f - 10f * settings.FoodBurnMultiplier.Value, player.GetFoods()[0].m_time, 0);
            // The berry's own regeneration and the blood's, once.
            Assert.Equal(10f + 1f + vampire.State.Blood * settings.RegenPerBlood.Value, player.GetHealth(), 0);
            // Eitr refills at the vampire rate once the delay after use has passed.
            Assert.Equal((10f - player.m_eitrRegenDelay) * settings.EitrRegen(60f), player.GetEitr(), 0);
            Clear();
        }

        [Fact]
        public void DeathKeepsTheConfiguredFractionOfBlood()
        {
            VampireController vampire = Vampire(60f);
            Player player = Player.m_localPlayer;
            try
            {
                float blood = vampire.State.Blood;
                var hit = new HitData();
                // Damage far above any maximum health kills the player.
                hit.m_damage.m_damage = 100000f;
                player.Damage(hit);
                Assert.True(player.IsDead());
                Assert.Equal(blood * Plugin.Instance.Settings.DeathBloodKept.Value, vampire.State.Blood, 1);
            }
            finally
            {
                // m_dead is private, so reflection clears it; the ZDO flag and health are reset as
                // well, leaving the player alive for later tests.
                typeof(Character).GetField("m_dead", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(player, false);
                player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_dead, false);
                player.SetHealth(player.GetMaxHealth());
            }
        }

        // ---- helpers ----

        /// <summary>A vampire at the given level at night (no sun), facing +z with empty hands.</summary>
        private static VampireController Vampire(float level)
        {
            TestGame.Start();
            // Floors the time to the start of the current day, then moves it to 0.9 of that day,
            // which is night.
            double day = Math.Floor(ZNet.instance.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) * EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime(day + EnvMan.instance.m_dayLengthSec * 0.9);
            VampireController vampire = TestGame.Vampire();
            vampire.SetLevel(level);
            Player player = Player.m_localPlayer;
            player.UnequipAllItems();
            // Facing +z lines the player up with Spawn, which places creatures along +z.
            player.transform.rotation = Quaternion.identity;
            player.SetLookDir(Vector3.forward);
            player.UpdateFood(0f, true);   // the maxima for this blood and level, so no later drop looks like a hit
            player.SetHealth(player.GetMaxHealth());
            Engine.Step(1);
            return vampire;
        }

        private static float Xp()
        {
            // The vampirism skill from the player's skill list.
            global::Skills.Skill skill = Player.m_localPlayer.GetSkills().GetSkillList().Find(s => s.m_info.m_skill == VampirismSkill.Type);
            // Level and accumulator are combined into one number, so a gain in either shows as an
            // increase.
            return skill.m_level * 1000f + skill.m_accumulator;
        }

        private static Character Spawn(string prefab, float distance, float health)
        {
            Player player = Player.m_localPlayer;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
                player.transform.position + Vector3.forward * distance, Quaternion.identity);
            Character character = go.GetComponent<Character>();
            // The maximum is set before the health, so the full value fits under the new maximum.
            character.SetMaxHealth(health);
            character.SetHealth(health);
            return character;
        }

        /// <summary>Ends any bite and removes the creature.</summary>
        private static void Remove(Character character)
        {
            // The bite is ended before the creature is destroyed; Local may be null when no
            // vampire controller exists.
            VampireController.Local?.Drain.End();
            if (character != null) ZNetScene.instance.Destroy(character.gameObject);
            // One frame lets the destroy take effect.
            Engine.Step(1);
        }

        private static ItemDrop.ItemData Give(string prefab, int amount)
        {
            Inventory inventory = Player.m_localPlayer.GetInventory();
            Assert.True(inventory.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));
            // FindLast returns the last stack of that prefab, the one the items were just added
            // to.
            return inventory.GetAllItems().FindLast(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        /// <summary>Uses the item from the inventory as the hotbar does and returns what the game showed.</summary>
        private static string Use(ItemDrop.ItemData item) => TestGame.Shown(() => Player.m_localPlayer.UseItem(null, item, true));

        private static void Clear()
        {
            Player player = Player.m_localPlayer;
            // The item list is emptied directly and the foods are cleared, so the next test starts
            // with nothing.
            player.GetInventory().GetAllItems().Clear();
            player.ClearFood();
        }

    }
}
