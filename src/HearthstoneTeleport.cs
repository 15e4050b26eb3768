/*
 * Finds the player's recall destination in the game profile and moves the player there. It refuses
 * with a message when there is no destination or the carried inventory cannot teleport.
 * TryTeleport runs the destination check, the inventory check and the move in that order,
 * returning false at the first failure.
 */
using UnityEngine;

namespace Hearthstone
{
    internal static class HearthstoneTeleport
    {
        /// <summary>
        /// With RequireBoundBed set, only a custom spawn point counts. Otherwise a custom spawn
        /// point is preferred and the profile's home point is the fallback, so this path succeeds
        /// whenever a profile exists.
        /// </summary>
        internal static bool TryGetDestination(Player player, out Vector3 position, out string failToken)
        {
            position = Vector3.zero;
            failToken = null;
            if (player == null || Game.instance == null)
            {
                failToken = "$msg_hearthstone_nobed";
                return false;
            }

            PlayerProfile profile = Game.instance.GetPlayerProfile();
            if (profile == null)
            {
                failToken = "$msg_hearthstone_nobed";
                return false;
            }

            if (HearthstoneConfig.RequireBoundBed.Value)
            {
                if (!profile.HaveCustomSpawnPoint())
                {
                    failToken = "$msg_hearthstone_nobed";
                    return false;
                }
                position = profile.GetCustomSpawnPoint();
                return true;
            }

            if (profile.HaveCustomSpawnPoint())
            {
                position = profile.GetCustomSpawnPoint();
                return true;
            }

            position = profile.GetHomePoint();
            return true;
        }

        /// <summary>
        /// Config can waive the check entirely, and a null inventory counts as teleportable; a null
        /// player fails with no token.
        /// </summary>
        internal static bool CanTeleportInventory(Player player, out string failToken)
        {
            failToken = null;
            if (player == null) return false;
            if (HearthstoneConfig.AllowTeleportWithRestrictedItems.Value) return true;

            Inventory inv = player.GetInventory();
            if (inv == null) return true;
            if (inv.IsTeleportable()) return true;

            failToken = "$msg_noteleport";
            return false;
        }

        internal static bool TryTeleport(Player player)
        {
            if (!TryGetDestination(player, out Vector3 destination, out string destFail))
            {
                if (player != null && !string.IsNullOrEmpty(destFail))
                    player.Message(MessageHud.MessageType.Center, destFail);
                return false;
            }

            if (!CanTeleportInventory(player, out string invFail))
            {
                if (!string.IsNullOrEmpty(invFail))
                    player.Message(MessageHud.MessageType.Center, invFail);
                return false;
            }

            // Keeps the player's current facing, and a false result from TeleportTo is reported as
            // blocked.
            Quaternion rotation = player.transform.rotation;
            if (!player.TeleportTo(destination, rotation, true))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_hearthstone_blocked");
                return false;
            }

            return true;
        }
    }
}
