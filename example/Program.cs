/*
 * Starts the plug-in as the loader does, boots a world as the game does, then runs each typed line
 * as the player's action until the input ends.
 */
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            Host.LoadPlugin("BepInEx/config");
            Host.BootWorld();
            string line;
            while ((line = Console.ReadLine()) != null)
                Host.Run(line);
        }
    }
}
