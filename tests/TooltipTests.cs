/*
 * The stone's tooltip through the game's tooltip text, localized as the tooltip window shows it.
 */
using System.Linq;
using Example;
using Xunit;

namespace Hearthstone.Tests
{
    public class TooltipTests
    {
        /// <summary>
        /// GetTooltip gives text with tokens, and Localize turns them into the words the window
        /// shows, so the checks match the displayed text.
        /// </summary>
        private static string Tooltip(ItemDrop.ItemData item) =>
            Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, item.m_quality, false));

        [Fact]
        public void TooltipShowsUsesAndTheCooldownOnlyWhileItRuns()
        {
            Player player = TestWorld.Boot();
            ItemDrop.ItemData stone = TestWorld.GiveStone(player);

            string tooltip = Tooltip(stone);
            Assert.Contains("Uses: 10 of 10", tooltip);
            Assert.DoesNotContain("Cooldown", tooltip);

            stone.m_durability = 9f;
            HearthstoneCooldown.Start(player);
            tooltip = Tooltip(stone);
            Assert.Contains("Uses: 9 of 10", tooltip);
            // A just-started 7-minute cooldown reads 7m 00s or, a moment later, 6m 59s, because
            // seconds round up; the pattern takes either.
            Assert.Matches(@"Cooldown: [67]m \d\ds", tooltip);
        }

        [Fact]
        public void OtherItemsKeepTheGamesTooltip()
        {
            Player player = TestWorld.Boot();
            // Amber is not the stone, so its tooltip must be exactly the game's own.
            Host.Run("pickup Amber");

            Assert.Equal("Amber\n\nWeight: 1.0", Tooltip(player.GetInventory().GetAllItems().Single()));
        }
    }
}
