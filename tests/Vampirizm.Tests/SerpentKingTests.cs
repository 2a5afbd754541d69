/*
 * Checks in the live game how an alerted Serpent becomes the serpent king. The king gets doubled
 * health and size, two extra necks, boss sounds, poison and frost breaths and self-healing, and it
 * is recorded under a global key holding its ZDO id. Run places a vampire at the temple position
 * at night and runs the test body. Afterwards it destroys every SerpentHydra, clears the key and
 * breath effects and moves time to day. SetDayFraction only ever moves time forward.
 */
using System;
using System.Linq;
using UnityEngine;
using Vampirizm.Creatures;
using Vampirizm.Hunts;
using Xunit;

namespace Vampirizm.Tests
{
    public class SerpentKingTests
    {
        private static readonly Vector3 Home = new Vector3(0f, 35f, 0f);
        /// <summary>
        /// Status-effect hashes of the two breaths, used to detect them on the player and remove
        /// them.
        /// </summary>
        private static readonly int Poison = "VampirizmSerpentPoisonEffect".GetStableHashCode();
        private static readonly int Frost = "VampirizmSerpentFrostEffect".GetStableHashCode();

        [Fact]
        public void AlertedSerpentBecomesTheKingWithBreathsRegenerationAndBossSounds()
        {
            Run(p =>
            {
                // Spawned 20 units from Home and turned to face back toward it.
                GameObject serpent = Spawn(new Vector3(0f, 35f, 20f));
                var body = serpent.GetComponent<Humanoid>();
                var ai = serpent.GetComponent<MonsterAI>();
                Engine.Step(5);
                Assert.True(ai.IsAlerted());
                // 1200 is twice the 600 that an ordinary serpent shows in the next test.
                Assert.Equal((1200f, 1200f), (body.GetHealth(), body.GetMaxHealth()));
                Assert.True(body.m_boss);
                Assert.Equal("$enemy_vampirizm_serpent_king", body.m_name);
                Assert.True(ZoneSystem.instance.GetGlobalKey("spawned_serpent_king", out string king));
                // The key's value is the king's ZDO uid as text, which ties the title to one
                // object.
                Assert.Equal(serpent.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), king);
                // Scale and necks are checked only after 150 more frames.
                Engine.Step(150);
                Assert.Equal(Vector3.one * 2f, serpent.transform.localScale);
                Assert.True(serpent.GetComponentsInChildren<Transform>().Count(t => t.name == "Serpent poison neck" || t.name == "Serpent frost neck") == 2);
                Assert.Contains(ai.m_alertedEffects.m_effectPrefabs, e => e.m_prefab.name == "VampirizmSerpentKingAlert");
                Assert.Contains(body.m_deathEffects.m_effectPrefabs, e => e.m_prefab.name == "VampirizmSerpentKingDeath"
                    && e.m_prefab.GetComponentInChildren<ZSFX>(true).m_audioClips[0].name == "SERPENT_DEATH");
                // After its taunt the king breathes on the player in reach: each breath burns 7 a second.
                p.transform.position = new Vector3(0f, 35f, 10f);
                // Waits at most 600 frames for the poison breath instead of a fixed delay; the
                // next assert fails if it never arrives.
                for (int frame = 0; frame < 600 && !p.GetSEMan().HaveStatusEffect(Poison); frame++) Engine.Step(1);
                Assert.True(p.GetSEMan().HaveStatusEffect(Poison));
                float health = p.GetHealth();
                Engine.Step(75);
                // At 7 a second, 75 frames would cost about 10 if 50 frames make one second, as
                // the healing check implies. The bound of 6 is looser than that.
                Assert.True(health - p.GetHealth() >= 6f);
                // Moving the player away and clearing both breaths ends the breath phase before
                // the healing check.
                p.transform.position = Home;
                p.GetSEMan().RemoveStatusEffect(Poison, true);
                p.GetSEMan().RemoveStatusEffect(Frost, true);
                // It heals 5 a second on its own.
                body.SetHealth(1000f);
                Engine.Step(50);
                // From 1000, five a second over 50 frames lands between 1004.5 and 1005.5, which
                // holds when 50 frames are one second.
                Assert.InRange(body.GetHealth(), 1004.5f, 1005.5f);
            });
        }

        [Fact]
        public void OnlyTheFirstAlertedSerpentThatIsNoHuntTargetBecomesKing()
        {
            Run(p =>
            {
                GameObject target = Spawn(new Vector3(-40f, 35f, 60f));
                // A hunt attempt id in the ZDO marks this serpent as a hunt target. That must keep
                // it from becoming king even though it is alerted first.
                target.GetComponent<ZNetView>().GetZDO().Set(BloodHuntServer.AttemptKey, Guid.NewGuid().ToString("N"));
                GameObject first = Spawn(new Vector3(0f, 35f, 60f)), second = Spawn(new Vector3(40f, 35f, 60f));
                foreach (GameObject serpent in new[] { target, first, second })
                {
                    serpent.GetComponent<MonsterAI>().SetAlerted(true);
                    // Alerting one serpent at a time, with frames in between, fixes which one is
                    // first.
                    Engine.Step(3);
                }
                // Only first doubles to 1200; the hunt target and the later serpent keep 600.
                Assert.Equal(new[] { 600f, 1200f, 600f }, new[] { target, first, second }.Select(s => s.GetComponent<Character>().GetMaxHealth()));
                Assert.False(SerpentHalloween.IsTransformed(target.GetComponent<Character>()));
                Assert.False(SerpentHalloween.IsTransformed(second.GetComponent<Character>()));
            });
        }

        private static GameObject Spawn(Vector3 position)
            => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Serpent"), position, Quaternion.LookRotation(Vector3.back));

        /// <summary>A vampire at the temple at night; serpents and the king's key are removed afterwards.</summary>
        private static void Run(Action<Player> test)
        {
            TestGame.Vampire();
            Player player = Player.m_localPlayer;
            player.transform.position = Home;
            SetDayFraction(0.9);
            try { test(player); }
            finally
            {
                foreach (SerpentHydra serpent in UnityEngine.Object.FindObjectsByType<SerpentHydra>(FindObjectsSortMode.None))
                    ZNetScene.instance.Destroy(serpent.gameObject);
                ZoneSystem.instance.RemoveGlobalKey("spawned_serpent_king");
                player.GetSEMan().RemoveStatusEffect(Poison, true);
                player.GetSEMan().RemoveStatusEffect(Frost, true);
                player.transform.position = Home;
                player.SetHealth(player.GetMaxHealth());
                SetDayFraction(0.3);
                Engine.Step(2);
            }
        }

        private static void SetDayFraction(double fraction)
        {
            double length = EnvMan.instance.m_dayLengthSec, now = ZNet.instance.GetTimeSeconds();
            // Jumps to the start of the next whole day plus the fraction, never backwards. For
            // example, with an 1800 s day at 2000 s, floor gives 1 and the new time is (1 + 1 +
            // 0.9) × 1800 = 5220 s.
            ZNet.instance.SetNetTime((Math.Floor(now / length) + 1 + fraction) * length);
        }
    }
}
