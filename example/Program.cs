// The host's part: starts the stand-in game, loads the plug-in as BepInEx would, then runs the lines
// typed on standard input in the game's console, stepping a few engine frames after each.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Vampirizm.Example
{
    internal static class Program
    {
        private static void Main()
        {
            Chainloader.Initialize(Path.Combine(AppContext.BaseDirectory, "BepInEx"));
            Chainloader.LoadPlugin(typeof(Plugin));
            ValheimGame.StartWorld();
            ValheimGame.SpawnLocalPlayer();
            Engine.Step(10);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                System.Console.WriteLine("> " + line);
                global::Console.instance.TryRunCommand(line);
                Engine.Step(10);
            }
        }
    }
}
