/*
 * Start-up: the settings file, the stone's prefab and recipe in the item database, the craft list
 * and the player's spawn.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace Hearthstone.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void SettingsFileHasDefaultsAndHoldsAnEditedValueToItsRange()
        {
            TestWorld.Boot();
            // TestWorld wrote only the section header and Cast Time = 0.2 before loading; the
            // other keys are added with their defaults and descriptions.
            string text = File.ReadAllText(TestWorld.ConfigFile);

            Assert.Contains("[Hearthstone]", text);
            // Carriage returns are stripped so the check holds with either newline style.
            Assert.Contains("# Number of successful teleports before the Hearthstone is destroyed.\nUses = 10", text.Replace("\r", ""));
            Assert.Contains("Cooldown Minutes = 7", text);
            // 0.2 is below the allowed range, so both the loaded value and the rewritten file hold
            // 1.
            Assert.Equal(1f, HearthstoneConfig.CastTime.Value);
            Assert.Contains("Cast Time = 1", text);
        }

        [Fact]
        public void StartRegistersPrefabRecipeLookupsAndSceneOnceOnly()
        {
            TestWorld.Boot();
            ObjectDB odb = ObjectDB.instance;
            GameObject prefab = odb.GetItemPrefab("VO_Hearthstone");
            GameObject surtling = odb.GetItemPrefab("SurtlingCore");
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;

            Assert.Same(HearthstoneItem.Prefab, prefab);
            // The stone's shared item data must be its own object and not the SurtlingCore
            // prefab's, so changes to one leave the other alone.
            Assert.NotSame(surtling.GetComponent<ItemDrop>().m_itemData.m_shared, data.m_shared);
            Assert.Equal("$item_hearthstone", data.m_shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Misc, data.m_shared.m_itemType);
            Assert.Equal(10f, data.m_durability);
            Assert.Same(prefab, data.m_dropPrefab);
            Assert.NotNull(data.m_shared.m_icons.Single());
            // The prefab is registered in ObjectDB's lookup by shared data and in ZNetScene's
            // table by the stable hash of its name.
            Assert.Same(prefab, odb.m_itemByData[data.m_shared]);
            Assert.Same(prefab, ZNetScene.instance.m_namedPrefabs["VO_Hearthstone".GetStableHashCode()]);

            Recipe recipe = odb.m_recipes.Single(r => r.name == "Recipe_VO_Hearthstone");
            // The resources are checked in order as name and amount pairs.
            Assert.Equal(
                new[] { "FineWood 10", "Resin 10", "GreydwarfEye 5", "SurtlingCore 2" },
                recipe.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Equal("piece_workbench", recipe.m_craftingStation.name);

            // Registering a second time must change nothing: the same item count, one recipe and
            // the same prefab.
            int items = odb.m_items.Count;
            HearthstoneItem.TryRegister(odb);
            Assert.Equal(items, odb.m_items.Count);
            Assert.Single(odb.m_recipes);
            Assert.Same(prefab, HearthstoneItem.Prefab);
        }

        [Fact]
        public void PrefabWhoseSharedDataLostItsNameIsRebuilt()
        {
            TestWorld.Boot();
            GameObject old = HearthstoneItem.Prefab;
            // Renaming the shared data makes TryRegister destroy the old prefab and build a new
            // one. The stub's Equals(null) is true for a destroyed object.
            old.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "renamed";

            HearthstoneItem.TryRegister(ObjectDB.instance);

            Assert.True(old.Equals(null));
            Assert.NotSame(old, HearthstoneItem.Prefab);
            Assert.Equal("$item_hearthstone", HearthstoneItem.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Same(HearthstoneItem.Prefab, ObjectDB.instance.GetItemPrefab("VO_Hearthstone"));
        }

        [Fact]
        public void CraftListHasTheStoneAtAWorkbenchOnly()
        {
            Player player = TestWorld.Boot();
            var available = new List<Recipe>();

            // The plain recipe list leaves the stone out; it shows only in the workbench listing.
            player.GetAvailableRecipes(ref available);
            Assert.DoesNotContain(HearthstoneItem.Recipe, available);

            string printed = TestWorld.Output(() => Host.Run("workbench"));
            Assert.Contains("Hearthstone: 10 FineWood, 10 Resin, 5 GreydwarfEye, 2 SurtlingCore", printed);
        }

        [Fact]
        public void SpawnKnowsTheRecipeAndRelinksACarriedStone()
        {
            Player player = TestWorld.Boot();
            // Spawning adds the stone's name to the player's known recipes.
            Assert.Contains("$item_hearthstone", player.m_knownRecipes);

            ItemDrop.ItemData stone = TestWorld.GiveStone(player);
            // Pointing the carried stone at another prefab, then spawning again, shows that spawn
            // links it back.
            stone.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SurtlingCore");
            player.OnSpawned();

            Assert.Same(HearthstoneItem.Prefab, stone.m_dropPrefab);
        }
    }
}
