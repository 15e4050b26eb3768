/*
 * The cooldown's stored expiry and its display.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace Hearthstone.Tests
{
    public class CooldownTests
    {
        [Fact]
        public void ExpiredEntryIsPrunedUnparsableTextIsNoCooldownAndZeroMinutesClears()
        {
            Player player = TestWorld.Boot();
            HearthstoneCooldown.Start(player);
            // Start leaves exactly one custom-data entry; Single would throw otherwise.
            string key = player.m_customData.Keys.Single();

            // The expiry is UTC ticks in invariant text. One second in the past has expired, and
            // checking it also removes the entry.
            player.m_customData[key] = DateTime.UtcNow.AddSeconds(-1).Ticks.ToString(CultureInfo.InvariantCulture);
            Assert.False(HearthstoneCooldown.IsOnCooldown(player, out _));
            Assert.Empty(player.m_customData);

            // Text that does not parse as ticks reads as no cooldown.
            player.m_customData[key] = "soon";
            Assert.False(HearthstoneCooldown.IsOnCooldown(player, out _));

            // With 0 minutes, Start stores nothing.
            HearthstoneConfig.CooldownMinutes.Value = 0f;
            HearthstoneCooldown.Start(player);
            Assert.Empty(player.m_customData);
        }

        [Fact]
        public void FormatRemainingRoundsUpAndShowsNegativeAsZero()
        {
            // Seconds round up: 0.3 gives 1s, 61.2 gives 62 s, which is "1m 02s", and negatives
            // show as 0s.
            Assert.Equal("1s", HearthstoneCooldown.FormatRemaining(0.3f));
            Assert.Equal("1m 02s", HearthstoneCooldown.FormatRemaining(61.2f));
            Assert.Equal("0s", HearthstoneCooldown.FormatRemaining(-4f));
        }
    }
}
