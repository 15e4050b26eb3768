/*
 * Giving, using and channelling the stone through the hooks as the game calls them: the cast, its
 * cancels and its refusals.
 */
using Example;
using UnityEngine;
using Xunit;

namespace Hearthstone.Tests
{
    public class CastTests
    {
        /// <summary>
        /// Positions are compared by exact equality, so a finished cast must land on exactly this
        /// point.
        /// </summary>
        private static readonly Vector3 Bed = new Vector3(10f, 0f, 5f);

        /// <summary>
        /// Sets the bed before giving the stone: with RequireBoundBed, which Boot resets to true,
        /// the profile's custom spawn point is where a cast travels.
        /// </summary>
        private static ItemDrop.ItemData StoneWithBed(Player player)
        {
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Bed);
            return TestWorld.GiveStone(player);
        }

        [Fact]
        public void CommandGivesAFullStoneOwnedByThePlayer()
        {
            Player player = TestWorld.Boot();
            // Setting a known ID before the stone is given lets the test check that the stone
            // records its owner as its crafter.
            player.m_playerID = 42L;

            ItemDrop.ItemData stone = TestWorld.GiveStone(player);

            // Uses are stored as durability, and a new stone starts with all 10 of its maximum.
            Assert.Equal(10f, stone.m_durability);
            Assert.Equal(10f, stone.m_shared.m_maxDurability);
            Assert.Equal(42L, stone.m_crafterID);
            Assert.Same(HearthstoneItem.Prefab, stone.m_dropPrefab);
        }

        [Fact]
        public void CastTakesThePlayerToTheBedSpendsAUseAndStartsTheCooldown()
        {
            Player player = TestWorld.Boot();
            ItemDrop.ItemData stone = StoneWithBed(player);

            // The settings hold the cast time at 1 second (the file's 0.2 is raised to it), so at
            // 0.5 s the cast is still running, the action bar shows and the player has not moved.
            Host.Run("use");
            Host.Run("wait 0.5");
            Assert.True(Hud.instance.m_actionBarRoot.activeSelf);
            Assert.NotEqual(Bed, player.transform.position);
            // 0.5 + 0.7 = 1.2 s is past the 1 s cast, so the teleport has happened and one use is
            // spent (10 to 9).
            Host.Run("wait 0.7");

            Assert.Equal(Bed, player.transform.position);
            Assert.Equal(9f, stone.m_durability);
            Assert.True(HearthstoneCooldown.IsOnCooldown(player, out float left));
            // Boot's 7 minutes is 420 s. The expiry is kept in wall-clock time, so the real time
            // the test took leaves it just under 420.
            Assert.InRange(left, 419f, 420f);

            // A second use during the cooldown starts no cast and queues no action.
            Host.Run("use");
            Assert.False(HearthstoneCaster.IsCasting);
            Assert.Empty(player.m_actionQueue);
        }

        [Theory]
        [InlineData("move")]
        [InlineData("jump")]
        [InlineData("dodge")]
        public void InputCancelsWithAMessageOnlyAfterTheGracePeriod(string input)
        {
            Player player = TestWorld.Boot();
            StoneWithBed(player);
            Host.Run("use");

            // Input given right after the cast starts does not end it.
            Host.Run(input);
            Assert.True(HearthstoneCaster.IsCasting);

            // After 0.4 s the same input cancels the cast, clears the queued action and prints the
            // message.
            Host.Run("wait 0.4");
            string printed = TestWorld.Output(() => Host.Run(input));
            Assert.False(HearthstoneCaster.IsCasting);
            Assert.Empty(player.m_actionQueue);
            Assert.Contains("Hearthstone cancelled.", printed);
        }

        [Fact]
        public void DamageCancelsOnlyWhileCancelOnDamageIsOn()
        {
            Player player = TestWorld.Boot();
            ItemDrop.ItemData stone = StoneWithBed(player);
            Host.Run("use");

            // With the setting off, a hit leaves the cast running; turning it back on makes the
            // next hit cancel it.
            HearthstoneConfig.CancelOnDamage.Value = false;
            player.Damage(new HitData { m_damage = 5f });
            Assert.True(HearthstoneCaster.IsCasting);

            HearthstoneConfig.CancelOnDamage.Value = true;
            string printed = TestWorld.Output(() => player.Damage(new HitData { m_damage = 5f }));
            Assert.False(HearthstoneCaster.IsCasting);
            Assert.Contains("Hearthstone cancelled.", printed);
            // Waiting past the cast time shows the cancelled cast did nothing: no use spent and no
            // teleport.
            Host.Run("wait 1.2");
            Assert.Equal(10f, stone.m_durability);
            Assert.NotEqual(Bed, player.transform.position);
        }

        [Fact]
        public void DroppingTheStoneCancels()
        {
            Player player = TestWorld.Boot();
            StoneWithBed(player);
            Host.Run("use");

            // Dropping the stone mid-cast means that even after the full cast time the player has
            // not reached the bed.
            Host.Run("drop Hearthstone");
            Host.Run("wait 1.2");

            Assert.False(HearthstoneCaster.IsCasting);
            Assert.NotEqual(Bed, player.transform.position);
        }

        [Fact]
        public void UseIsRefusedWithoutABedForAnotherPlayersStoneAndWithRestrictedItems()
        {
            Player player = TestWorld.Boot();
            ItemDrop.ItemData stone = TestWorld.GiveStone(player);
            // Each step below removes one refusal, so the next use reports the next reason. Here
            // the fresh world has no custom spawn point yet.
            Assert.Contains("You have no bed to return to.", TestWorld.Output(() => Host.Run("use")));

            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(Bed);
            stone.m_crafterID = 999L;
            Assert.Contains("This hearthstone is bound to someone else.", TestWorld.Output(() => Host.Run("use")));

            stone.m_crafterID = player.GetPlayerID();
            // Carrying CopperOre is what triggers the refusal about teleporting items.
            Host.Run("pickup CopperOre");
            Assert.Contains("Something you carry can't be teleported.", TestWorld.Output(() => Host.Run("use")));
            Assert.False(HearthstoneCaster.IsCasting);
        }

        [Fact]
        public void WithoutRequireBoundBedTheHomePointIsTheDestination()
        {
            Player player = TestWorld.Boot();
            // No custom spawn point is set in this test; with the bed not required, the use still
            // goes ahead and ends at the profile's home point.
            HearthstoneConfig.RequireBoundBed.Value = false;
            player.transform.position = Bed;

            TestWorld.GiveStone(player);
            Host.Run("use");
            Host.Run("wait 1.2");

            Assert.Equal(Game.instance.GetPlayerProfile().GetHomePoint(), player.transform.position);
        }

        [Fact]
        public void LastUseRemovesTheStone()
        {
            Player player = TestWorld.Boot();
            ItemDrop.ItemData stone = StoneWithBed(player);
            // With one use left, the cast spends the last one and the stone leaves the inventory
            // after the teleport.
            stone.m_durability = 1f;

            Host.Run("use");
            Host.Run("wait 1.2");

            Assert.Equal(Bed, player.transform.position);
            Assert.DoesNotContain(stone, player.GetInventory().GetAllItems());
        }
    }
}
