/*
 * Loads the plug-in once for the whole run, as the loader does, and boots a new world for each
 * test through the example's host. Tests share the game's static state, so they run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hearthstone.Tests
{
    internal static class TestWorld
    {
        /// <summary>
        /// The settings file is there before the first start, with a cast time below its range.
        /// </summary>
        internal static readonly string ConfigFile = Path.Combine(
            Path.GetTempPath(), "hearthstone-tests-" + Guid.NewGuid().ToString("N"), HearthstoneCooldown.PluginGuid + ".cfg");

        private static bool _loaded;

        /// <summary>
        /// Ends a cast left by an earlier test, puts the settings that tests change back to their
        /// defaults, and boots a new world with the local player spawned.
        /// </summary>
        internal static Player Boot()
        {
            if (!_loaded)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, "[Hearthstone]\nCast Time = 0.2\n");
                Host.LoadPlugin(Path.GetDirectoryName(ConfigFile));
                _loaded = true;
            }
            HearthstoneCaster.Cancel(Player.m_localPlayer, false);
            HearthstoneConfig.RequireBoundBed.Value = true;
            HearthstoneConfig.CancelOnDamage.Value = true;
            HearthstoneConfig.CooldownMinutes.Value = 7f;
            return Host.BootWorld();
        }

        /// <summary>
        /// Runs the action and returns what it printed.
        /// </summary>
        internal static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        internal static ItemDrop.ItemData GiveStone(Player player)
        {
            Terminal.TryRunCommand("hearthstone");
            return player.GetInventory().GetAllItems().LastOrDefault(HearthstoneItem.IsHearthstone);
        }
    }
}
