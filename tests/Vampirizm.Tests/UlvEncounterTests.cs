/*
 * Checks the Ulv pack that can come for a converted vampire, and the saved countdown that gates
 * it. The live test forces rolls by loading an almost spent timer into the controller each frame
 * until a pack appears. It then checks how far away the pack spawns, who it hunts, the boss-spawn
 * switch and the restarted timer. The unit test feeds UlvEncounters invalid saved timers and
 * checks that each one resets to a full round.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Vampirizm.Core;
using Vampirizm.Creatures;
using Xunit;

namespace Vampirizm.Tests
{
    public class UlvEncounterTests
    {
        /// <summary>
        /// The timer is stored in the player's custom data under this key, as seconds.
        /// </summary>
        private const string TimerKey = "com.syrizo.vampirizm.ulv.remaining";
        private static readonly Vector3 Home = new Vector3(0f, 35f, 0f);

        [Fact]
        public void UlvPackSpawnsNearTheConvertedVampireAndHuntsItWhileTheTimerIsSaved()
        {
            VampireController controller = TestGame.Vampire();
            Player p = Player.m_localPlayer;
            p.transform.position = Home;
            try
            {
                // Conversion must have given the player its unique key before any roll.
                Assert.True(p.HaveUniqueKey("become_vampire"));
                // Each roll at the end of a 20-minute round has a 5 % chance; the saved timer is loaded almost spent.
                for (int roll = 0; roll < 400 && Ulvs().Length == 0; roll++)
                {
                    // A saved timer of 0.01 s ends the round on the next frame, so each pass is
                    // one 5 % roll. The chance that all 400 rolls fail is 0.95^400, about 1.2e-9.
                    p.m_customData[TimerKey] = "0.01";
                    controller.LoadState();
                    Engine.Step(1);
                }
                MonsterAI[] pack = Ulvs();
                Assert.InRange(pack.Length, 1, 3);
                foreach (MonsterAI ulv in pack)
                {
                    // Each Ulv spawns 20 to 35 m from the player, measured flat on the XZ plane.
                    Assert.InRange(Utils.DistanceXZ(ulv.transform.position, Home), 20f, 35f);
                    // Each Ulv stores the player's ZDOID as its quarry.
                    Assert.Equal(p.GetZDOID(), ulv.GetComponent<ZNetView>().GetZDO().GetZDOID(UlvEncounters.QuarryKey));
                }
                // Far beyond its senses the pack still hunts its quarry, unless boss spawns are off.
                p.transform.position = new Vector3(90f, 35f, 0f);
                // Sixty frames at 90 m away let the AI re-pick targets.
                Engine.Step(60);
                Assert.All(pack, ulv => Assert.Same(p, ulv.GetTargetCreature()));
                Assert.True(pack[0].HuntPlayer());
                ZoneSystem.instance.SetGlobalKey("NoBossSpawn");
                // With NoBossSpawn set the pack finds no enemy and stops hunting. The key is
                // removed again even if an assertion fails.
                try { Assert.Null(pack[0].FindEnemy()); Assert.False(pack[0].HuntPlayer()); }
                finally { ZoneSystem.instance.RemoveGlobalKey("NoBossSpawn"); }
                // After a roll the round restarts at 1200 s and has lost only a few seconds by
                // now.
                Assert.InRange(float.Parse(p.m_customData[TimerKey], System.Globalization.CultureInfo.InvariantCulture), 1195f, 1200f);
            }
            finally
            {
                foreach (MonsterAI ulv in Ulvs()) ZNetScene.instance.Destroy(ulv.gameObject);
                p.transform.position = Home;
                Engine.Step(2);
            }
        }

        [Fact]
        public void SavedUlvTimerOutsideOneRoundRestartsTheFullRound()
        {
            var encounters = new UlvEncounters();
            var data = new Dictionary<string, string>();
            foreach (string saved in new[] { "abc", "0", "-5", "1200.5", "NaN" })
            {
                // Text that does not parse, zero, a negative value, anything over 1200 and NaN all
                // reset to the full 1200 s round.
                data[TimerKey] = saved;
                encounters.Load(data);
                encounters.Save(data);
                Assert.Equal("1200", data[TimerKey]);
            }
            // A value within the round is kept exactly.
            data[TimerKey] = "0.25";
            encounters.Load(data);
            encounters.Save(data);
            Assert.Equal("0.25", data[TimerKey]);
        }

        /// <summary>
        /// Ulv instances are found by name prefix, since cloned objects carry their prefab's name.
        /// </summary>
        private static MonsterAI[] Ulvs() => UnityEngine.Object.FindObjectsByType<MonsterAI>(FindObjectsSortMode.None).Where(m => m.name.StartsWith("Ulv")).ToArray();
    }
}
