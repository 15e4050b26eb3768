/*
 * The plug-in's entry point, which the loader creates once at start-up. Awake hands the loader's
 * log to the other classes, binds the settings before anything reads them, registers the console
 * command and applies every Harmony patch in this assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace Hearthstone
{
    [BepInPlugin(HearthstoneCooldown.PluginGuid, "Hearthstone", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The loader's log for this plug-in, set first thing in Awake.
        /// </summary>
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            HearthstoneConfig.Bind(Config);
            Terminal.AddCommand(
                "hearthstone",
                "Gives the local player a hearthstone.",
                args => HearthstoneItem.GiveToPlayer(Player.m_localPlayer)
            );
            new Harmony(HearthstoneCooldown.PluginGuid).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
