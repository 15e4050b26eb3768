/*
 * Runs the local player's hearthstone channel as a timed entry in the game's minor-action queue.
 * TryBegin validates the attempt, queues an action tagged with ProgressToken and records the cast
 * in static fields, so only one cast exists at a time. TryUpdateActionQueue advances that entry
 * and calls CompleteFromActionQueue, which teleports, spends a use and starts the cooldown.
 * Alongside it, Update cancels on death, item loss or movement and replays the pulse, and
 * EnsureActionBarVisible keeps the progress bar shown.
 */
using HarmonyLib;
using UnityEngine;

namespace Hearthstone
{
    internal static class HearthstoneCaster
    {
        /// <summary>
        /// IsOurAction matches this tag in the action's progress text, and the bar also shows it as
        /// the localization token.
        /// </summary>
        internal const string ProgressToken = "$hud_hearthstone_casting";

        /// <summary>
        /// Non-null exactly while a cast is tracked; Cancel, CompleteFromActionQueue and Update
        /// clear it.
        /// </summary>
        private static ItemDrop.ItemData _activeItem;
        private static float _vfxTimer;
        /// <summary>
        /// Start time of the cast, used by Update's grace period before movement can cancel.
        /// </summary>
        private static float _startedAt;
        private static GameObject _vfxPrefab;

        internal static bool IsCasting => _activeItem != null;

        /// <summary>
        /// Returns true only when a cast was queued. Owner, destination and inventory failures show
        /// a message, while cooldown and busy states fail silently. ClaimOwnership runs only after
        /// every check has passed.
        /// </summary>
        internal static bool TryBegin(Player player, ItemDrop.ItemData item)
        {
            if (!HearthstoneConfig.EnableMod.Value || player == null || item == null)
                return false;
            if (player != Player.m_localPlayer)
                return false;
            if (IsCasting)
                return false;

            if (player.IsDead() || player.InCutscene() || player.IsTeleporting())
                return false;

            if (!HearthstoneItem.IsHearthstone(item))
                return false;

            if (!HearthstoneItem.IsOwnedBy(item, player))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_hearthstone_notowner");
                return false;
            }

            if (HearthstoneCooldown.IsOnCooldown(player, out _))
                return false;

            if (
                !HearthstoneTeleport.TryGetDestination(
                    player,
                    out _,
                    out var restrictReason
                )
            )
            {
                // A restriction reason takes priority; with none, the failure is reported as a
                // missing bed.
                player.Message(
                    MessageHud.MessageType.Center,
                    restrictReason ?? "$msg_hearthstone_nobed"
                );
                return false;
            }

            if (!HearthstoneTeleport.CanTeleportInventory(player, out var inventoryReason))
            {
                player.Message(
                    MessageHud.MessageType.Center,
                    inventoryReason ?? "$msg_noteleport"
                );
                return false;
            }

            HearthstoneItem.ClaimOwnership(item, player);

            // Clearing the queue first makes this cast the head entry that TryUpdateActionQueue
            // drives.
            player.ClearActionQueue();
            StopActionAnimation(player);

            if (
                InventoryGui.instance != null
                && InventoryGui.IsVisible()
            )
            {
                InventoryGui.instance.Hide();
            }

            // The 0.51 s floor keeps the duration above the 0.5 s cutoff in
            // EnsureActionBarVisible; the config range, which starts at 1 s, already guarantees
            // this.
            float duration = Mathf.Max(0.51f, HearthstoneConfig.CastTime.Value);
            var action = new Player.MinorActionData
            {
                m_item = item,
                m_type = Player.MinorActionData.ActionType.Reload,
                m_duration = duration,
                m_time = 0f,
                m_progressText = ProgressToken,
                m_animation = string.Empty
            };
            player.m_actionQueue.Add(action);
            _activeItem = item;
            _vfxTimer = 0f;
            _startedAt = Time.time;

            PlayWishbonePulse(player);
            return true;
        }

        /// <summary>
        /// Ends a cast with no teleport, no use spent and no cooldown, and returns at once if
        /// nothing is tracked or queued. A known item's action goes through RemoveEquipAction;
        /// otherwise RemoveQueuedCast sweeps out every tagged entry.
        /// </summary>
        internal static void Cancel(Player player, bool showMessage)
        {
            if (!IsCasting && (player == null || !HasQueuedCast(player)))
                return;

            ItemDrop.ItemData item = _activeItem;
            _activeItem = null;
            _vfxTimer = 0f;

            if (player != null)
            {
                if (item != null)
                {
                    player.RemoveEquipAction(item);
                }
                else
                {
                    RemoveQueuedCast(player);
                }

                StopActionAnimation(player);

                if (showMessage)
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_hearthstone_cancelled");
                }
            }
        }

        /// <summary>
        /// Both the token and a hearthstone item are required, so other actions on the item, or
        /// actions that reuse the token, do not match.
        /// </summary>
        internal static bool IsOurAction(Player.MinorActionData action)
        {
            return action != null
                && action.m_progressText == ProgressToken
                && HearthstoneItem.IsHearthstone(action.m_item);
        }

        internal static bool HasQueuedCast(Player player)
        {
            if (player?.m_actionQueue == null)
                return false;
            foreach (var action in player.m_actionQueue)
            {
                if (IsOurAction(action))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false for an empty queue or a non-hearthstone head, and true otherwise, even
        /// while waiting. A pending pause is spent first, and the timer holds during attacks. The
        /// action completes on the first tick where m_time exceeds m_duration: a 10 s cast at 0.02
        /// s steps finishes around step 501.
        /// </summary>
        internal static bool TryUpdateActionQueue(Player player, float dt)
        {
            if (player == null || player.m_actionQueue == null || player.m_actionQueue.Count == 0)
                return false;

            Player.MinorActionData action = player.m_actionQueue[0];
            if (!IsOurAction(action))
                return false;

            if (player.m_actionQueuePause > 0f)
            {
                player.m_actionQueuePause -= dt;
                return true;
            }

            if (player.InAttack())
                return true;

            action.m_time += dt;
            if (action.m_time <= action.m_duration)
                return true;

            ItemDrop.ItemData item = action.m_item;
            // The entry is removed before completion, and the 0.05 s pause delays the next queued
            // action.
            player.m_actionQueue.RemoveAt(0);
            player.m_actionQueuePause = 0.05f;
            CompleteFromActionQueue(player, item);
            return true;
        }

        /// <summary>
        /// Cancels silently when the mod is off, the player is dead or teleporting, or the item has
        /// left the inventory; a tagged action with no tracked item also ends here.
        /// </summary>
        internal static void Update(Player player, float dt)
        {
            if (player == null || player != Player.m_localPlayer)
                return;

            if (!IsCasting && !HasQueuedCast(player))
                return;

            if (
                !HearthstoneConfig.EnableMod.Value
                || player.IsDead()
                || player.IsTeleporting()
                || _activeItem == null
                || !player.GetInventory().ContainsItem(_activeItem)
            )
            {
                Cancel(player, false);
                return;
            }

            // The tagged action left the queue some other way, so only the local state is dropped.
            if (!HasQueuedCast(player))
            {
                _activeItem = null;
                StopActionAnimation(player);
                return;
            }

            // Waiting 0.35 s stops input still held at cast start from cancelling at once; this
            // cancel does show a message.
            if (Time.time - _startedAt > 0.35f && ShouldCancel(player))
            {
                Cancel(player, true);
                return;
            }

            // A cast gets a pulse at its start, one every 1.25 s while channelling, and one more
            // on success.
            _vfxTimer += dt;
            if (_vfxTimer >= 1.25f)
            {
                _vfxTimer = 0f;
                PlayWishbonePulse(player);
            }
        }

        /// <summary>
        /// State is cleared before any check, so the cast ends even if the item is gone or
        /// TryTeleport fails; a use and the cooldown are spent only on success.
        /// </summary>
        internal static void CompleteFromActionQueue(Player player, ItemDrop.ItemData item)
        {
            _activeItem = null;
            _vfxTimer = 0f;
            StopActionAnimation(player);

            if (
                player == null
                || item == null
                || !player.GetInventory().ContainsItem(item)
            )
                return;

            if (!HearthstoneTeleport.TryTeleport(player))
                return;

            HearthstoneItem.ConsumeOneUse(player, item);
            HearthstoneCooldown.Start(player);
            PlayWishbonePulse(player);
        }

        /// <summary>
        /// When the game's current action is not this cast, progress comes from the tagged queued
        /// entry: an m_time of 2.5 against an m_duration of 10 gives 0.25. The label falls back to
        /// ProgressToken, and actions of 0.5 s or less are left alone.
        /// </summary>
        internal static void EnsureActionBarVisible(Player player)
        {
            if (!IsCasting || player == null || Hud.instance == null)
                return;

            player.GetActionProgress(out var name, out var progress, out var action);
            if (action == null || !IsOurAction(action))
            {
                name = ProgressToken;
                if (_activeItem != null && player.m_actionQueue?.Count > 0)
                {
                    foreach (var queued in player.m_actionQueue)
                    {
                        if (!IsOurAction(queued))
                            continue;
                        progress = queued.m_duration > 0f
                            ? Mathf.Clamp01(queued.m_time / queued.m_duration)
                            : 0f;
                        action = queued;
                        break;
                    }
                }
            }

            if (action == null || action.m_duration <= 0.5f)
                return;

            Hud.instance.m_actionBarRoot.SetActive(true);
            Hud.instance.m_actionProgress.SetValue(progress);
            Hud.instance.m_actionName.text = Localization.instance.Localize(
                string.IsNullOrEmpty(name) ? ProgressToken : name
            );
        }

        private static void RemoveQueuedCast(Player player)
        {
            if (player?.m_actionQueue == null)
                return;
            // Iterating backwards means RemoveAt never shifts an unchecked entry past the index.
            for (int i = player.m_actionQueue.Count - 1; i >= 0; i--)
            {
                if (IsOurAction(player.m_actionQueue[i]))
                    player.m_actionQueue.RemoveAt(i);
            }
        }

        /// <summary>
        /// Clears the current action animation flag and the equipping flag; errors raised by the
        /// latter are swallowed.
        /// </summary>
        private static void StopActionAnimation(Player player)
        {
            if (player?.m_zanim == null)
                return;

            if (!string.IsNullOrEmpty(player.m_actionAnimation))
            {
                player.m_zanim.SetBool(player.m_actionAnimation, false);
                player.m_actionAnimation = null;
            }

            try
            {
                player.m_zanim.SetBool("equipping", false);
            }
            catch
            {
                // ignored
            }
        }

        private static bool ShouldCancel(Player player)
        {
            if (HearthstoneConfig.CancelOnDodge.Value && player.InDodge())
                return true;
            if (HearthstoneConfig.CancelOnJump.Value && IsJumping(player))
                return true;
            if (HearthstoneConfig.CancelOnMove.Value && IsMoving(player))
                return true;
            return false;
        }

        /// <summary>
        /// Counts as moving when the move direction is longer than 0.1 (squared 0.01), when any
        /// movement button is held even before it moves the player, or when the player is running.
        /// Input errors fall through to the running check.
        /// </summary>
        private static bool IsMoving(Player player)
        {
            if (player.GetMoveDir().sqrMagnitude > 0.01f)
                return true;
            try
            {
                if (
                    ZInput.GetButton("Forward")
                    || ZInput.GetButton("Backward")
                    || ZInput.GetButton("Left")
                    || ZInput.GetButton("Right")
                    || ZInput.GetButton("JoyForward")
                    || ZInput.GetButton("JoyBackward")
                    || ZInput.GetButton("JoyLeft")
                    || ZInput.GetButton("JoyRight")
                )
                    return true;
            }
            catch
            {
                // ignored
            }
            return player.IsRunning();
        }

        /// <summary>
        /// Counts as jumping when off the ground and rising faster than 0.5, or when a jump button
        /// was pressed this frame.
        /// </summary>
        private static bool IsJumping(Player player)
        {
            if (!player.IsOnGround() && player.GetVelocity().y > 0.5f)
                return true;
            try
            {
                if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"))
                    return true;
            }
            catch
            {
                // ignored
            }
            return false;
        }

        /// <summary>
        /// The prefab lookup is retried on each call until it is found; the effect spawns half a
        /// unit above the player's position.
        /// </summary>
        private static void PlayWishbonePulse(Player player)
        {
            if (player == null)
                return;
            if (_vfxPrefab == null && ZNetScene.instance != null)
            {
                _vfxPrefab = ZNetScene.instance.GetPrefab("vfx_WishbonePing");
            }
            if (_vfxPrefab != null)
            {
                UnityEngine.Object.Instantiate(
                    _vfxPrefab,
                    player.transform.position + Vector3.up * 0.5f,
                    Quaternion.identity
                );
            }
        }
    }

    // ── Harmony Hooks ───────────────────────────────────────────────────────

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class Humanoid_UseItem_Patch
    {
        /// <summary>
        /// Using a hearthstone starts the cast instead of the game's own use; other items stay the
        /// game's.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (!HearthstoneItem.IsHearthstone(item))
                return true;
            HearthstoneCaster.TryBegin(__instance as Player, item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
    internal static class Player_UpdateActionQueue_Patch
    {
        /// <summary>
        /// Skips the game's own step while the cast heads the queue.
        /// </summary>
        private static bool Prefix(Player __instance, float dt) =>
            !HearthstoneCaster.TryUpdateActionQueue(__instance, dt);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class Player_Update_Patch
    {
        private static void Postfix(Player __instance) => HearthstoneCaster.Update(__instance, Time.deltaTime);
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateActionProgress))]
    internal static class Hud_UpdateActionProgress_Patch
    {
        private static void Postfix(Player player) => HearthstoneCaster.EnsureActionBarVisible(player);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Patch
    {
        /// <summary>
        /// Damage to the local player ends a running cast with a message when CancelOnDamage is on.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (
                HearthstoneConfig.CancelOnDamage.Value
                && __instance == Player.m_localPlayer
                && HearthstoneCaster.IsCasting
            )
                HearthstoneCaster.Cancel(Player.m_localPlayer, true);
        }
    }
}
