/*
 * The English words for every token the hearthstone shows. The game sets up its language table at
 * start and on each change of language, so the words are added after each set-up.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace Hearthstone
{
    internal static class HearthstoneWords
    {
        /// <summary>
        /// Keyed without the leading $; $1 and $2 are filled by the caller's words.
        /// </summary>
        internal static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "item_hearthstone", "Hearthstone" },
            { "item_hearthstone_desc", "A smooth stone, warm with the memory of your bed." },
            { "item_hearthstone_subtitle", "Recall stone" },
            { "item_hearthstone_flavor", "<i>Home is never farther than a breath away.</i>" },
            { "item_hearthstone_uses", "Uses: $1 of $2" },
            { "item_hearthstone_usetip", "Use it and hold still to return to your bed." },
            { "item_hearthstone_cooldown", "Cooldown: $1" },
            { "msg_hearthstone_notowner", "This hearthstone is bound to someone else." },
            { "msg_hearthstone_nobed", "You have no bed to return to." },
            { "msg_hearthstone_cancelled", "Hearthstone cancelled." },
            { "msg_hearthstone_blocked", "Something blocks the way home." },
            { "hud_hearthstone_casting", "Returning home" }
        };
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    internal static class Localization_SetupLanguage_Patch
    {
        private static void Postfix(Localization __instance)
        {
            foreach (KeyValuePair<string, string> word in HearthstoneWords.English)
                __instance.AddWord(word.Key, word.Value);
        }
    }
}
