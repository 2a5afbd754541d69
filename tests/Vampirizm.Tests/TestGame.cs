using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using UnityEngine;
using Vampirizm.Core;

namespace Vampirizm.Tests
{
    /// <summary>
    /// Starts the plug-in once in the stand-in game through the same calls as the example: the loader
    /// loads the plug-in, the world starts and the local player spawns. The game is one static world,
    /// so the tests run one at a time and each sets up the state it needs.
    /// </summary>
    internal static class TestGame
    {
        private static bool s_started;
        internal static string Root { get; } = Path.Combine(Path.GetTempPath(), "vampirizm-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");

        internal static string StartLog { get; private set; } = "";

        internal static Player Start()
        {
            if (!s_started)
            {
                s_started = true;
                StartLog = Shown(() =>
                {
                    Chainloader.Initialize(Root);
                    Chainloader.LoadPlugin(typeof(Plugin));
                    ValheimGame.StartWorld();
                    ValheimGame.SpawnLocalPlayer();
                    Engine.Step(5);
                });
            }
            return Player.m_localPlayer;
        }

        /// <summary>The local player's controller, cured and back to level 0, with cheats on.</summary>
        internal static VampireController Human()
        {
            Player player = Start();
            Terminal.m_cheat = true;
            VampireController controller = VampireController.Ensure(player);
            controller.Cure();
            Skills.VampirismSkill.SetLevel(player, 0f);
            return controller;
        }

        internal static VampireController Vampire()
        {
            VampireController controller = Human();
            controller.Convert();
            return controller;
        }

        /// <summary>Runs one console line as typed into the game's console and returns what it printed.</summary>
        internal static string Console(string line, int frames = 2)
        {
            Start();
            return Shown(() => { global::Console.instance.TryRunCommand(line); Engine.Step(frames); });
        }

        /// <summary>Holds a button of the game's input for one frame, then steps the frames; returns what the game showed.</summary>
        internal static string Press(string button, int frames = 1) => Shown(() =>
        {
            ZInput.SetButton(button, true);
            Engine.Step(1);
            ZInput.SetButton(button, false);
            Engine.Step(frames);
        });

        /// <summary>
        /// Puts the local player at the spot at night, facing +z and standing still, with empty hands and
        /// out of any seat or emote that an earlier test left, which would make the abilities busy.
        /// </summary>
        internal static Player Idle(Vector3 spot)
        {
            Player p = Player.m_localPlayer;
            ZNet.instance.SetNetTime(Math.Floor(ZNet.instance.GetTimeSeconds() / 1200.0 + 1) * 1200.0 + 60.0);
            p.transform.position = spot;
            p.transform.rotation = Quaternion.identity;
            p.SetLookDir(Vector3.forward);
            p.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
            p.UnequipItem(p.RightItem, false);
            p.UnequipItem(p.LeftItem, false);
            if (p.IsAttached()) p.AttachStop();
            if (p.InEmote()) p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
            return p;
        }

        /// <summary>Runs the action and returns what the game printed meanwhile.</summary>
        internal static string Shown(Action action)
        {
            TextWriter original = System.Console.Out;
            var output = new StringWriter();
            System.Console.SetOut(output);
            try { action(); }
            finally { System.Console.SetOut(original); }
            return output.ToString();
        }
    }

    /// <summary>A test class whose tests register how to put back what they change; it is put back in reverse order after each test.</summary>
    public abstract class UndoingTests : IDisposable
    {
        protected readonly List<Action> _undo = new List<Action>();

        public void Dispose()
        {
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        }

        protected void Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            _undo.Add(() => entry.Value = old);
            entry.Value = value;
        }
    }
}
