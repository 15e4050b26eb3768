/*
 * Keeps the hearthstone cooldown as an absolute UTC expiry in the player's custom data, so it
 * counts down in real time and stays with the player across logout. Start writes the expiry after
 * a teleport, IsOnCooldown reads and prunes it, and the two Format methods turn remaining seconds
 * into display text.
 */
using System.Globalization;

namespace Hearthstone
{
    internal static class HearthstoneCooldown
    {
        /// <summary>
        /// The expiry is stored under this key as DateTime ticks in invariant-culture text.
        /// </summary>
        private const string CooldownUntilKey = PluginGuid + ".cooldownUntil";

        /// <summary>
        /// The plug-in's GUID, under which Plugin registers; the cooldown key starts with it.
        /// </summary>
        internal const string PluginGuid = "valheimoverhaul.hearthstone";

        /// <summary>
        /// Missing, empty or unparsable data counts as no cooldown, and an expired entry is deleted
        /// when read. Otherwise remainingSeconds is the tick gap in seconds: an expiry 900,000,000
        /// ticks ahead gives 90.
        /// </summary>
        internal static bool IsOnCooldown(Player player, out float remainingSeconds)
        {
            remainingSeconds = 0f;
            if (player?.m_customData == null)
                return false;

            if (
                !player.m_customData.TryGetValue(
                    CooldownUntilKey,
                    out string raw
                )
                || string.IsNullOrEmpty(raw)
            )
                return false;

            if (
                !long.TryParse(
                    raw,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out long expiryTicks
                )
            )
                return false;

            long now = System.DateTime.UtcNow.Ticks;
            if (expiryTicks <= now)
            {
                player.m_customData.Remove(CooldownUntilKey);
                return false;
            }

            remainingSeconds = (float)System.TimeSpan.FromTicks(expiryTicks - now).TotalSeconds;
            return remainingSeconds > 0f;
        }

        /// <summary>
        /// With the default 7 minutes, the expiry is now plus 7 minutes in UTC; a non-positive
        /// setting clears the entry so the next cast is not blocked.
        /// </summary>
        internal static void Start(Player player)
        {
            if (player?.m_customData == null)
                return;

            float minutes = System.Math.Max(0f, HearthstoneConfig.CooldownMinutes.Value);
            if (minutes <= 0f)
            {
                player.m_customData.Remove(CooldownUntilKey);
                return;
            }

            System.DateTime expiry = System.DateTime.UtcNow.AddMinutes(minutes);
            player.m_customData[CooldownUntilKey] = expiry.Ticks.ToString(
                CultureInfo.InvariantCulture
            );
        }

        /// <summary>
        /// Rounds up so any fraction still shows as a second: 0.3 gives "1s" and 61.2 gives "1m
        /// 02s". Negative input shows as zero.
        /// </summary>
        internal static string FormatRemaining(float seconds)
        {
            if (seconds < 0f)
                seconds = 0f;

            int total = (int)System.Math.Ceiling(seconds);
            int mins = total / 60;
            int secs = total % 60;
            if (mins <= 0)
                return string.Format(CultureInfo.InvariantCulture, "{0}s", secs);
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}m {1:D2}s",
                mins,
                secs
            );
        }

        /// <summary>
        /// Uses the same rounding without units: 61.2 gives "1:02" and 45 gives "45".
        /// </summary>
        internal static string FormatCompact(float seconds)
        {
            if (seconds < 0f)
                seconds = 0f;

            int total = (int)System.Math.Ceiling(seconds);
            int mins = total / 60;
            int secs = total % 60;
            if (mins <= 0)
                return string.Format(CultureInfo.InvariantCulture, "{0}", secs);
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}:{1:D2}",
                mins,
                secs
            );
        }
    }
}
