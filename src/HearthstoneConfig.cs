/*
 * Declares every setting the hearthstone reads and binds each one to the BepInEx config file,
 * which keeps values between sessions and clamps them to the given ranges. Bind must run before
 * any other code reads these fields, because each field stays null until then and reading .Value
 * would throw.
 */
using BepInEx.Configuration;

namespace Hearthstone
{
    internal static class HearthstoneConfig
    {
        /// <summary>
        /// Master switch: while it is off, TryBegin refuses and Update cancels any running cast.
        /// </summary>
        internal static ConfigEntry<bool> EnableMod;
        internal static ConfigEntry<int> Uses;
        internal static ConfigEntry<float> CastTime;
        internal static ConfigEntry<float> CooldownMinutes;
        internal static ConfigEntry<float> Weight;
        internal static ConfigEntry<bool> RequireBoundBed;
        internal static ConfigEntry<bool> CancelOnDamage;
        internal static ConfigEntry<bool> CancelOnDodge;
        internal static ConfigEntry<bool> CancelOnJump;
        internal static ConfigEntry<bool> CancelOnMove;
        internal static ConfigEntry<bool> AllowTeleportWithRestrictedItems;

        /// <summary>
        /// Section and name together form the key each value is saved under, so renaming either one
        /// starts a fresh entry at its default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            EnableMod = config.Bind(
                "General",
                "Enable Mod",
                true,
                new ConfigDescription("Enable or disable the Hearthstone mod.")
            );

            // Each successful teleport spends one use, and the range guarantees at least one.
            Uses = config.Bind(
                "Hearthstone",
                "Uses",
                10,
                new ConfigDescription(
                    "Number of successful teleports before the Hearthstone is destroyed.",
                    new AcceptableValueRange<int>(1, 100)
                )
            );

            // With this range starting at 1 s, TryBegin's 0.51 s floor never changes a bound
            // value.
            CastTime = config.Bind(
                "Hearthstone",
                "Cast Time",
                10f,
                new ConfigDescription(
                    "Channel duration in seconds before teleporting.",
                    new AcceptableValueRange<float>(1f, 60f)
                )
            );

            // Zero is allowed and means no cooldown: HearthstoneCooldown.Start then removes any
            // stored expiry instead of writing one.
            CooldownMinutes = config.Bind(
                "Hearthstone",
                "Cooldown Minutes",
                7f,
                new ConfigDescription(
                    "Cooldown after a successful teleport, in minutes. Persists across logout.",
                    new AcceptableValueRange<float>(0f, 120f)
                )
            );

            Weight = config.Bind(
                "Hearthstone",
                "Weight",
                0.2f,
                new ConfigDescription(
                    "Item weight.",
                    new AcceptableValueRange<float>(0.01f, 20f)
                )
            );

            RequireBoundBed = config.Bind(
                "Hearthstone",
                "Require Bound Bed",
                true,
                new ConfigDescription(
                    "If true, casting requires a currently bound bed (same spawn used on death)."
                )
            );

            CancelOnDamage = config.Bind(
                "Hearthstone",
                "Cancel On Damage",
                true,
                new ConfigDescription(
                    "Cancel channeling when taking damage. Does not consume a use or start cooldown."
                )
            );

            // ShouldCancel reads this switch and the jump and move switches below only after the
            // 0.35 s grace period that follows the start of a cast.
            CancelOnDodge = config.Bind(
                "Hearthstone",
                "Cancel On Dodge",
                true,
                new ConfigDescription("Cancel channeling when dodging / rolling.")
            );

            CancelOnJump = config.Bind(
                "Hearthstone",
                "Cancel On Jump",
                true,
                new ConfigDescription("Cancel channeling when jumping.")
            );

            CancelOnMove = config.Bind(
                "Hearthstone",
                "Cancel On Move",
                true,
                new ConfigDescription(
                    "Cancel channeling when walking, running, or otherwise moving."
                )
            );

            AllowTeleportWithRestrictedItems = config.Bind(
                "Hearthstone",
                "Allow Teleport With Restricted Items",
                false,
                new ConfigDescription(
                    "If false (default), uses Inventory.IsTeleportable() exactly like portals — including Adventure Backpacks. If true, bypasses that check."
                )
            );
        }
    }
}
