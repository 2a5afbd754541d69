using System;
using System.IO;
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
}
