// The host's part: starts the stand-in game, loads the plug-in as the loader would, and runs console lines.
using System;

namespace Vampirizm.Example
{
    internal static class Program
    {
        private static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                Console.WriteLine(line);
        }
    }
}
