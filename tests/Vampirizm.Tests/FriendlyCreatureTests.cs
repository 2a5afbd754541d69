using System;
using System.Collections.Generic;
using UnityEngine;
using Vampirizm.Core;
using Xunit;

namespace Vampirizm.Tests
{
    /// <summary>Creatures on the friendly list (default "Bat") leave vampires alone.</summary>
    public class FriendlyCreatureTests : UndoingTests
    {
        /// <summary>Spawns the creature facing the local player, at midnight so that bats stay out.</summary>
        private MonsterAI Spawn(string prefab, float distance, bool thinking = true)
        {
            Player player = TestGame.Start();
            double time = ZNet.instance.GetTimeSeconds();
            long day = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime((Math.Floor(time / day) + 1) * day);
            Vector3 ahead = player.transform.forward;
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab),
                player.transform.position + ahead * distance + Vector3.up * 0.5f, Quaternion.LookRotation(-ahead));
            _undo.Add(() => { ZNetScene.instance.Destroy(go); ZNet.instance.SetNetTime(time); Engine.Step(1); });
            MonsterAI ai = go.GetComponent<MonsterAI>();
            ai.enabled = thinking;
            return ai;
        }

        [Fact]
        public void BatNeitherTargetsNorCountsAVampireAsEnemy()
        {
            VampireController vampire = TestGame.Vampire();
            Player player = Player.m_localPlayer;
            MonsterAI bat = Spawn("Bat", 1.5f);
            // Alerted, the bat sees all around it within its view range.
            bat.SetAlerted(true);
            Engine.Step(5);
            Assert.Null(bat.GetTargetCreature());
            bat.SetTarget(player);
            Assert.Null(bat.GetTargetCreature());
            // Once cured, the same bat finds the player at its next look around (once a second).
            TestGame.Human();
            Engine.Step(55);
            Assert.Equal(player, bat.GetTargetCreature());
        }

        [Fact]
        public void FriendlyListFollowsItsSettingAndSparesOnlyVampires()
        {
            Player player = TestGame.Vampire().GetComponent<Player>();
            Character bat = Spawn("Bat", 12f, false).GetComponent<Character>();
            Character neck = Spawn("Neck", 14f, false).GetComponent<Character>();
            Assert.False(BaseAI.IsEnemy(bat, player));
            Assert.True(BaseAI.IsEnemy(neck, player));
            // The vampire may still fight the bat.
            Assert.True(BaseAI.IsEnemy(player, bat));
            var list = Plugin.Instance.Settings.FriendlyCreatures;
            string old = list.Value;
            try
            {
                list.Value = "Neck";
                Assert.True(BaseAI.IsEnemy(bat, player));
                Assert.False(BaseAI.IsEnemy(neck, player));
            }
            finally { list.Value = old; }
            TestGame.Human();
            Assert.True(BaseAI.IsEnemy(bat, player));
        }
    }
}
