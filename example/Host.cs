/*
 * The host's part, done here as the loader and the game would: LoadPlugin creates the plug-in,
 * BootWorld builds a world around it and spawns the local player, and Run turns one typed line
 * into the player's action, running frames of 0.02 s where time must pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Hearthstone;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Drives the plug-in and a small world through static state alone. LoadPlugin has to run
    /// before BootWorld so that the plug-in's settings, console command and patches exist before
    /// the world is built. BootWorld has to run before Run or Frame, because both read
    /// Player.m_localPlayer and Hud.instance. Each frame sets the fixed time step, steps the player
    /// and then the HUD, and compares the bar with _shownPercent to decide what to print. Run
    /// dispatches on the first word and passes any other line to the console.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Fifty frames make one second, so "wait 3" runs 150 frames.
        /// </summary>
        public const float FrameSeconds = 0.02f;

        /// <summary>
        /// The stock items of a new world; only CopperOre can't be teleported.
        /// </summary>
        private static readonly string[] StockItems = { "Amber", "Resin", "FineWood", "GreydwarfEye", "SurtlingCore", "CopperOre" };

        /// <summary>
        /// The action bar's percent as last printed, or -1 while it is hidden.
        /// </summary>
        private static int _shownPercent = -1;

        /// <summary>
        /// Creates the plug-in as the loader does, with its settings file in configPath.
        /// </summary>
        public static void LoadPlugin(string configPath)
        {
            // This is set before the plug-in is created, because its base constructor opens the
            // settings file under this folder.
            Paths.ConfigPath = configPath;
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Wakes the menu's item database, copies it into the world's, wakes the network scene,
        /// the HUD and the game, and spawns the local player at the profile's home point.
        /// </summary>
        public static Player BootWorld()
        {
            var menuDb = new GameObject("ObjectDB");
            // The object stays inactive while items are added, so ObjectDB.Awake, which Unity
            // defers until activation, builds its name and data registers over the full list.
            menuDb.SetActive(false);
            ObjectDB stockDb = menuDb.AddComponent<ObjectDB>();
            foreach (string name in StockItems)
                stockDb.m_items.Add(StockItem(name, name != "CopperOre"));
            menuDb.SetActive(true);
            // This second database's Awake makes it ObjectDB.instance, with empty registers.
            // CopyOtherDB then fills it, so later lookups by name go here and not to the menu's
            // copy.
            new GameObject("ObjectDB").AddComponent<ObjectDB>().CopyOtherDB(stockDb);

            var sceneObject = new GameObject("_NetScene");
            // As with the item database, ZNetScene.Awake indexes m_prefabs by name hash only once
            // the object is activated, so prefabs added later would not be found.
            sceneObject.SetActive(false);
            ZNetScene scene = sceneObject.AddComponent<ZNetScene>();
            var workbench = new GameObject("piece_workbench");
            // GetAvailableRecipes matches a recipe's station by this m_name, not by the object's
            // name.
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            scene.m_prefabs.Add(workbench);
            scene.m_prefabs.Add(new GameObject("vfx_WishbonePing"));
            sceneObject.SetActive(true);

            new GameObject("Hud").AddComponent<Hud>();
            Game game = new GameObject("_GameMain").AddComponent<Game>();
            game.m_playerProfile.SetHomePoint(new Vector3(-20f, 0f, 15f));

            Player player = new GameObject("Player").AddComponent<Player>();
            // A new player always starts at the home point (-20, 0, 15). The "bed" line sets only
            // the separate custom spawn point.
            player.transform.position = game.m_playerProfile.GetHomePoint();
            Player.m_localPlayer = player;
            player.OnSpawned();
            // The reset lets a freshly booted world print its first action bar at whatever percent
            // it shows.
            _shownPercent = -1;
            return player;
        }

        /// <summary>
        /// The GameObject name is what GetItemPrefab hashes for "pickup". The same text is the
        /// shared name, which has no $ and so stays unchanged through Localize. m_dropPrefab points
        /// back at the prefab so that "drop" can match by its name.
        /// </summary>
        private static GameObject StockItem(string name, bool teleportable)
        {
            var prefab = new GameObject(name);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_teleportable = teleportable;
            drop.m_itemData.m_dropPrefab = prefab;
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        /// <summary>
        /// One frame: the player's update with its action queue, then the HUD. The action bar is
        /// printed when its percent has moved by ten since last printed, and when it hides.
        /// </summary>
        public static void Frame()
        {
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            // The player steps before the HUD, so the bar shows the queue as it stands after this
            // frame.
            Player.m_localPlayer.Update();
            Hud.instance.Update();

            Hud hud = Hud.instance;
            if (hud.m_actionBarRoot.activeSelf)
            {
                // The cast truncates, so a progress of 0.379 prints as 37.
                int percent = (int)(hud.m_actionProgress.m_value * 100f);
                // With 30 last printed, 37 prints nothing and 41 prints and becomes the new mark.
                if (_shownPercent < 0 || Math.Abs(percent - _shownPercent) >= 10)
                {
                    Console.WriteLine("[" + hud.m_actionName.text + "] " + percent + "%");
                    _shownPercent = percent;
                }
            }
            else if (_shownPercent >= 0)
            {
                Console.WriteLine("[action bar hidden]");
                _shownPercent = -1;
            }
        }

        public static void Run(string line)
        {
            // Repeated spaces are dropped, so a blank or all-space line does nothing.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            try
            {
                // Only the command word ignores case. Arguments such as item names are passed on
                // as typed.
                switch (words[0].ToLowerInvariant())
                {
                    case "status":
                        Console.WriteLine("Position " + player.transform.position + ", health " + player.m_health);
                        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                            Console.WriteLine("  " + Localize(item.m_shared.m_name) + ": durability " + item.m_durability + "/" + item.m_shared.m_maxDurability);
                        break;
                    case "workbench":
                        // The station is never cleared here, so later "workbench" lines and recipe
                        // checks still see it.
                        player.m_currentStation = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
                        var recipes = new List<Recipe>();
                        player.GetAvailableRecipes(ref recipes);
                        Console.WriteLine("At the workbench you can craft:");
                        foreach (Recipe recipe in recipes)
                            Console.WriteLine("  " + Localize(recipe.m_item.m_itemData.m_shared.m_name) + ": "
                                + string.Join(", ", recipe.m_resources.Select(r => r.m_amount + " " + Localize(r.m_resItem.m_itemData.m_shared.m_name))));
                        break;
                    case "bed":
                        // A missing coordinate throws IndexOutOfRangeException and a bad number
                        // throws FormatException. The catch below handles both.
                        var bed = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                        Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bed);
                        Console.WriteLine("Bed bound at " + bed);
                        break;
                    case "use":
                        ItemDrop.ItemData stone = FirstStone(inventory);
                        if (stone == null)
                            Console.WriteLine("You carry no hearthstone.");
                        else
                            player.UseItem(inventory, stone, true);
                        break;
                    case "tooltip":
                        ItemDrop.ItemData shown = FirstStone(inventory);
                        Console.WriteLine(shown == null
                            ? "You carry no hearthstone."
                            : Localize(ItemDrop.ItemData.GetTooltip(shown, shown.m_quality, false)));
                        break;
                    case "wait":
                        // Math.Round rounds half to even, so "wait 0.01" (0.5 frames) runs none,
                        // and a negative time runs none either.
                        int frames = (int)Math.Round(Number(words[1]) / FrameSeconds);
                        for (int i = 0; i < frames; i++)
                            Frame();
                        break;
                    case "move":
                        // One held frame moves the player 0.02 units forward.
                        Hold("Forward");
                        break;
                    case "jump":
                        Hold("Jump");
                        break;
                    case "dodge":
                        Hold("Dodge");
                        break;
                    case "hit":
                        // Damage stops at zero, so health never goes negative.
                        player.Damage(new HitData { m_damage = 10f });
                        Console.WriteLine("Hit for 10, health " + player.m_health);
                        break;
                    case "die":
                        player.m_health = 0f;
                        Console.WriteLine("You died.");
                        break;
                    case "pickup":
                        // The lookup hashes the exact text, so "Amber" is found but "amber" is
                        // not.
                        GameObject prefab = ObjectDB.instance.GetItemPrefab(words[1]);
                        if (prefab == null)
                            Console.WriteLine("No item named " + words[1] + ".");
                        else
                            Console.WriteLine(inventory.AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone())
                                ? "Picked up " + words[1] + "."
                                : "Inventory full.");
                        break;
                    case "drop":
                        // The first item whose prefab name or localized name matches, ignoring
                        // case, is taken. It only leaves the inventory; nothing is placed in the
                        // world.
                        ItemDrop.ItemData dropped = inventory.GetAllItems().FirstOrDefault(i =>
                            string.Equals(i.m_dropPrefab?.name, words[1], StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Localize(i.m_shared.m_name), words[1], StringComparison.OrdinalIgnoreCase));
                        if (dropped != null)
                            inventory.RemoveItem(dropped);
                        Console.WriteLine(dropped == null ? "You carry no " + words[1] + "." : "Dropped " + words[1] + ".");
                        break;
                    default:
                        // The whole line goes to the console, so "hearthstone" runs the command
                        // the plug-in registered.
                        if (!Terminal.TryRunCommand(line))
                            Console.WriteLine("Unknown line '" + line + "'. Try status, workbench, bed X Y Z, use, wait SECONDS, "
                                + "move, jump, dodge, hit, die, pickup NAME, drop NAME, tooltip or a console command.");
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("'" + words[0] + "' needs more: bed X Y Z, wait SECONDS, pickup NAME, drop NAME.");
            }
        }

        /// <summary>
        /// Holds a button down for one frame.
        /// </summary>
        private static void Hold(string button)
        {
            // Clearing afterwards also releases any other held button, so each button is down for
            // exactly one frame.
            ZInput.m_held.Add(button);
            Frame();
            ZInput.m_held.Clear();
        }

        /// <summary>
        /// Items are matched by the untranslated name token. The result is null when no stone is
        /// carried.
        /// </summary>
        private static ItemDrop.ItemData FirstStone(Inventory inventory) =>
            inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == "$item_hearthstone");

        private static string Localize(string text) => Localization.instance.Localize(text);

        /// <summary>
        /// The invariant culture makes "1.5" parse the same under every locale.
        /// </summary>
        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }
}
