/*
 * Builds a custom recall item by cloning a stock item prefab and giving the clone its own shared
 * data. It then keeps that item registered in the item database along with a workbench recipe,
 * hash lookups and, once a network scene exists, the scene's prefab tables. Harmony postfixes on
 * database and scene startup call TryRegister, which can run any number of times: it reuses a
 * prefab found by name, rebuilds one whose shared data no longer matches, and otherwise fills in
 * only what is missing. Player hooks unlock the recipe, inject it into the workbench craft list
 * and relink carried copies to the live prefab. Durability counts remaining uses: ConsumeOneUse
 * lowers it by one and removes the item at zero, and BuildTooltip reports it.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hearthstone
{
    internal static class HearthstoneItem
    {
        /// <summary>
        /// Read and written by nearly every method here. It may hold a destroyed Unity object, so
        /// callers test both null and Equals(null), since UnityEngine.Object's overridden Equals
        /// treats a destroyed object as null.
        /// </summary>
        internal static GameObject Prefab;
        /// <summary>
        /// Set only by EnsureRecipe; EnsureAvailable reads it and may overwrite its crafting
        /// station.
        /// </summary>
        internal static Recipe Recipe;
        /// <summary>
        /// True once Prefab was created or found. CreatePrefab returns early while it holds and
        /// Prefab is live, and the rebuild path clears it.
        /// </summary>
        private static bool _prefabCreated;

        /// <summary>
        /// Checks the name token first, then the drop prefab's object name. A copy whose shared
        /// data was renamed is still recognised through its prefab.
        /// </summary>
        internal static bool IsHearthstone(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_name == "$item_hearthstone") return true;
            return item.m_dropPrefab != null && !item.m_dropPrefab.Equals(null)
                && item.m_dropPrefab.name == "VO_Hearthstone";
        }

        /// <summary>
        /// Counts inventory entries, not stack sizes; ApplyItemStats caps the stack at 1, so each
        /// entry is one stone.
        /// </summary>
        internal static int CountInInventory(Player player)
        {
            if (player?.GetInventory() == null) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (IsHearthstone(item)) count++;
            return count;
        }

        /// <summary>
        /// Any player owns a copy whose crafter ID is zero; otherwise the ID must equal this
        /// player's.
        /// </summary>
        internal static bool IsOwnedBy(ItemDrop.ItemData item, Player player)
        {
            if (item == null || player == null) return false;
            if (item.m_crafterID == 0L) return true; // unclaimed instance
            return item.m_crafterID == player.GetPlayerID();
        }

        /// <summary>
        /// Writes only to unclaimed copies, so the first player to call it keeps ownership and
        /// later calls change nothing.
        /// </summary>
        internal static void ClaimOwnership(ItemDrop.ItemData item, Player player)
        {
            if (item == null || player == null) return;
            if (item.m_crafterID != 0L) return;
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
        }

        /// <summary>
        /// Called from several startup hooks, and repeat calls only fill gaps. Each pass clears
        /// destroyed entries, finds or builds the prefab, then ensures the recipe, lookups, icons
        /// and scene registration. Any exception is logged and swallowed, so startup continues
        /// without the item.
        /// </summary>
        internal static void TryRegister(ObjectDB odb)
        {
            // An empty database, or one without the Amber item, makes this pass do nothing,
            // leaving a later hook to retry.
            if (odb == null || !IsObjectDbReady(odb)) return;

            try
            {
                // Destroyed entries are cleared before the lookups below walk m_items.
                SanitizeObjectDb(odb);

                // The static field can be dead while the database still holds the prefab by name;
                // it is recovered here instead of being cloned again.
                if (Prefab == null || Prefab.Equals(null))
                {
                    Prefab = FindExisting(odb);
                    _prefabCreated = Prefab != null;
                }

                // A prefab whose shared data has lost the expected name or Misc type is taken out
                // of the database and destroyed, so the next block clones a fresh one.
                if (Prefab != null && !Prefab.Equals(null) && ShouldRebuildPrefab(odb))
                {
                    odb.m_items.Remove(Prefab);
                    Object.Destroy(Prefab);
                    Prefab = null;
                    _prefabCreated = false;
                }

                if (Prefab == null || Prefab.Equals(null))
                {
                    if (!CreatePrefab(odb))
                        return;
                }
                else
                {
                    // For a reused prefab, the shared data is copied again before the configured
                    // stats are written, so the writes land only on that copy and changed weight
                    // or use counts reach it.
                    var itemDrop = Prefab.GetComponent<ItemDrop>();
                    if (itemDrop?.m_itemData != null)
                    {
                        EnsureUniqueShared(itemDrop);
                        ApplyItemStats(itemDrop.m_itemData.m_shared);
                        itemDrop.m_itemData.m_dropPrefab = Prefab;
                        itemDrop.name = "VO_Hearthstone";
                        Prefab.name = "VO_Hearthstone";
                    }
                    if (!odb.m_items.Contains(Prefab))
                        odb.m_items.Add(Prefab);
                }

                // These steps all need the final Prefab, which is why they follow the
                // create-or-reuse branch.
                EnsureRecipe(odb);
                RegisterInLookups(odb);
                RefreshInventoryIcons();

                if (ZNetScene.instance != null)
                    TryRegisterZNetScene(ZNetScene.instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("TryRegister failed (non-fatal): " + ex);
            }
        }

        /// <summary>
        /// Maps the prefab under the hash of its name in the scene's tables. If that hash is
        /// already mapped, the scene is left unchanged.
        /// </summary>
        internal static void TryRegisterZNetScene(ZNetScene scene)
        {
            if (scene == null || Prefab == null || Prefab.Equals(null)) return;
            int hash = "VO_Hearthstone".GetStableHashCode();
            if (scene.m_namedPrefabs != null && scene.m_namedPrefabs.ContainsKey(hash)) return;
            if (scene.m_prefabs != null && !scene.m_prefabs.Contains(Prefab))
                scene.m_prefabs.Add(Prefab);
            if (scene.m_namedPrefabs != null)
                scene.m_namedPrefabs[hash] = Prefab;
        }

        /// <summary>
        /// The known-recipes entry is the item's name token; the Contains check keeps it from being
        /// added twice.
        /// </summary>
        internal static void UnlockKnownRecipe(Player player)
        {
            if (player?.m_knownRecipes == null) return;
            if (!player.m_knownRecipes.Contains("$item_hearthstone"))
                player.m_knownRecipes.Add("$item_hearthstone");
        }

        /// <summary>
        /// Adds the stone's recipe to the craft list only while the player stands at a workbench.
        /// It is skipped if the list already holds this Recipe object or another recipe yielding an
        /// item of the same name.
        /// </summary>
        internal static void EnsureAvailable(Player player, List<Recipe> available)
        {
            if (player == null || available == null || Recipe == null || Recipe.m_item == null)
                return;

            UnlockKnownRecipe(player);

            // A recipe made before any workbench could be found has no station, so one more
            // EnsureRecipe pass tries to fill it.
            if (Recipe.m_craftingStation == null && ObjectDB.instance != null)
                EnsureRecipe(ObjectDB.instance);

            if (Recipe.m_craftingStation == null)
            {
                Plugin.Log.LogWarning("Hearthstone recipe still has no crafting station.");
                return;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null) return;
            if (!IsWorkbenchStation(station)) return;

            // Points the recipe at the station the player is actually using whenever the stored
            // station's display name differs.
            if (Recipe.m_craftingStation == null
                || Recipe.m_craftingStation.m_name != station.m_name)
                Recipe.m_craftingStation = station;

            // Returns at the first recipe that is this one or yields an item named
            // $item_hearthstone, so the list gains at most one entry.
            for (int i = 0; i < available.Count; i++)
            {
                var r = available[i];
                if (r == Recipe) return;
                if (r != null && r.m_item != null && r.m_item.m_itemData != null
                    && r.m_item.m_itemData.m_shared != null
                    && r.m_item.m_itemData.m_shared.m_name == "$item_hearthstone")
                    return;
            }

            available.Add(Recipe);
            Plugin.Log.LogInfo("Injected Hearthstone into craft list at station " + station.m_name);
        }

        /// <summary>
        /// Case-insensitive substring match on either the display name or the object name; a
        /// station object named piece_workbench matches through its object name.
        /// </summary>
        private static bool IsWorkbenchStation(CraftingStation station)
        {
            if (station == null) return false;
            string name = station.m_name ?? string.Empty;
            string objectName = station.name ?? string.Empty;
            return name.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0
                || objectName.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Hands over one full-use copy owned by the caller, running a registration pass first if
        /// the prefab is missing.
        /// </summary>
        internal static void GiveToPlayer(Player player)
        {
            if (player == null) return;
            if (Prefab == null || Prefab.Equals(null))
            {
                if (ObjectDB.instance != null)
                    TryRegister(ObjectDB.instance);
            }
            if (Prefab == null || Prefab.Equals(null))
            {
                Plugin.Log.LogWarning("Cannot give Hearthstone — prefab missing.");
                return;
            }

            Inventory inv = player.GetInventory();
            if (inv == null) return;

            // Builds the inventory entry from the template's item data and sets the per-copy
            // fields: one stack, quality 1, full uses and the receiving player as crafter, which
            // IsOwnedBy checks.
            ItemDrop.ItemData item = Prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = 1;
            item.m_quality = 1;
            item.m_durability = item.m_shared.m_maxDurability;
            item.m_crafterID = player.GetPlayerID();
            item.m_crafterName = player.GetPlayerName();
            item.m_dropPrefab = Prefab;
            item.m_equipped = false;
            EnsureDropPrefab(item);

            // When AddItem refuses, the player only gets a message; nothing is dropped.
            if (!inv.AddItem(item))
            {
                player.Message(MessageHud.MessageType.Center, "Inventory full");
                return;
            }

            player.Message(MessageHud.MessageType.Center, "$item_hearthstone");
        }

        /// <summary>
        /// Durability serves as a use counter: it has no passive drain, the item is destroyed at
        /// zero and cannot be repaired. Uses come from config with a floor of 1, so a configured 0
        /// or negative value still gives one use. Food and status-effect fields are cleared so
        /// nothing from the cloned item's data carries over.
        /// </summary>
        internal static void ApplyItemStats(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;

            shared.m_name = "$item_hearthstone";
            shared.m_description = "$item_hearthstone_desc";
            shared.m_subtitle = "$item_hearthstone_subtitle";
            shared.m_weight = HearthstoneConfig.Weight.Value;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_teleportable = true;
            shared.m_equipDuration = 0f;
            shared.m_useDurability = true;
            shared.m_maxDurability = Mathf.Max(1, HearthstoneConfig.Uses.Value);
            shared.m_useDurabilityDrain = 0f;
            shared.m_durabilityDrain = 0f;
            shared.m_destroyBroken = true;
            shared.m_canBeReparied = false;
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_consumeStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_questItem = false;
            shared.m_dlc = string.Empty;

            HearthstoneVisuals.ApplyIcon(shared);
        }

        /// <summary>
        /// Rewrites the icon array on the prefab and on every carried copy, defaulting to the local
        /// player. Nothing happens until HearthstoneVisuals returns an icon.
        /// </summary>
        internal static void RefreshInventoryIcons(Player player = null)
        {
            Sprite icon = HearthstoneVisuals.GetIcon();
            if (icon == null) return;

            if (Prefab != null && !Prefab.Equals(null))
            {
                var itemDrop = Prefab.GetComponent<ItemDrop>();
                if (itemDrop?.m_itemData?.m_shared != null)
                    itemDrop.m_itemData.m_shared.m_icons = new[] { icon };
            }

            if (player == null)
                player = Player.m_localPlayer;
            if (player?.GetInventory() == null) return;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!IsHearthstone(item) || item.m_shared == null) continue;
                item.m_shared.m_icons = new[] { icon };
            }
        }

        /// <summary>Inventory clones must share the prefab's m_dropPrefab or they drop as Surtling Cores.</summary>
        internal static void EnsureDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null) return;
            // A missing prefab triggers a full registration pass; if that still fails, the item
            // keeps its current drop prefab.
            if (Prefab == null || Prefab.Equals(null))
            {
                if (ObjectDB.instance != null)
                    TryRegister(ObjectDB.instance);
            }
            if (Prefab != null && !Prefab.Equals(null))
                item.m_dropPrefab = Prefab;
        }

        /// <summary>
        /// Fills the localized tokens with the current and maximum uses, and appends a cooldown
        /// line only while the local player's cooldown runs. With no shared data, the maximum falls
        /// back to the configured uses; with no item, the weight falls back to the configured
        /// weight.
        /// </summary>
        internal static string BuildTooltip(ItemDrop.ItemData item)
        {
            EnsureDropPrefab(item);

            // Uses are rounded up and clamped: durability 2 of a maximum 3 shows 2 of 3, a
            // fractional 2.3 shows 3, and a negative value shows 0.
            int uses = item != null ? Mathf.Max(0, Mathf.CeilToInt(item.m_durability)) : 0;
            int maxUses = item?.m_shared != null
                ? Mathf.Max(1, Mathf.CeilToInt(item.m_shared.m_maxDurability))
                : HearthstoneConfig.Uses.Value;

            string flavor = Localization.instance.Localize("$item_hearthstone_flavor");
            string desc = Localization.instance.Localize("$item_hearthstone_desc");
            string usesLine = Localization.instance.Localize("$item_hearthstone_uses", uses.ToString(), maxUses.ToString());
            string tip = Localization.instance.Localize("$item_hearthstone_usetip");
            string weight = item != null ? item.GetWeight(-1).ToString("0.0") : HearthstoneConfig.Weight.Value.ToString("0.0");

            string cooldownLine = string.Empty;
            Player player = Player.m_localPlayer;
            if (player != null && HearthstoneCooldown.IsOnCooldown(player, out var remaining))
                cooldownLine = "\n" + Localization.instance.Localize(
                    "$item_hearthstone_cooldown",
                    HearthstoneCooldown.FormatRemaining(remaining));

            return flavor
                   + "\n\n" + desc
                   + "\n\n" + usesLine + cooldownLine + "\n" + tip
                   + "\n$item_weight: <color=orange>" + weight + "</color>";
        }

        /// <summary>
        /// Spends one use by lowering durability by 1, clamped at zero. With uses left it only
        /// marks the inventory changed; at zero it removes the copy, so durability 1 becomes 0 and
        /// the stone is gone.
        /// </summary>
        internal static void ConsumeOneUse(Player player, ItemDrop.ItemData item)
        {
            if (player == null || item == null) return;
            item.m_durability = Mathf.Max(0f, item.m_durability - 1f);
            Inventory inv = player.GetInventory();
            if (item.m_durability > 0f)
            {
                inv?.Changed();
                return;
            }
            inv?.RemoveItem(item);
        }

        /// <summary>
        /// Replaces the item's shared data with a shallow copy made by calling the protected
        /// MemberwiseClone through reflection, so later writes leave any other holder of the old
        /// object unchanged. Reference fields inside, such as the icon array, stay shared until
        /// reassigned. If the call yields null, the old shared data is kept.
        /// </summary>
        private static void EnsureUniqueShared(ItemDrop itemDrop)
        {
            if (itemDrop?.m_itemData?.m_shared == null) return;
            var clone = itemDrop.m_itemData.m_shared.GetType()
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.Invoke(itemDrop.m_itemData.m_shared, null) as ItemDrop.ItemData.SharedData;
            if (clone != null)
                itemDrop.m_itemData.m_shared = clone;
        }

        /// <summary>
        /// Tried in this order by CreatePrefab; the first one present in the database becomes the
        /// clone source.
        /// </summary>
        private static readonly string[] MeshPrefabCandidates =
        {
            "SurtlingCore", "Thunderstone", "Crystal", "Ruby", "Amber", "Flint", "Wishbone"
        };

        /// <summary>
        /// Returns false while SurtlingCore is absent from the database. Otherwise a rebuild is
        /// needed when item data is missing, or when the shared data is not Misc or not named
        /// $item_hearthstone.
        /// </summary>
        private static bool ShouldRebuildPrefab(ObjectDB odb)
        {
            if (Prefab == null || Prefab.Equals(null)) return false;
            GameObject reference = odb.GetItemPrefab("SurtlingCore");
            if (reference == null || reference.Equals(null)) return false;
            var itemDrop = Prefab.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared == null) return true;
            if (itemDrop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Misc) return true;
            if (itemDrop.m_itemData.m_shared.m_name != "$item_hearthstone") return true;
            return false;
        }

        /// <summary>
        /// Tries the named lookup first and ignores any exception it throws, then falls back to a
        /// linear scan of m_items for the same name.
        /// </summary>
        private static GameObject FindExisting(ObjectDB odb)
        {
            try
            {
                GameObject go = odb.GetItemPrefab("VO_Hearthstone");
                if (go != null && !go.Equals(null))
                    return go;
            }
            catch
            {
            }

            if (odb.m_items == null) return null;
            foreach (GameObject go in odb.m_items)
            {
                if (go == null || go.Equals(null)) continue;
                if (go.name == "VO_Hearthstone")
                    return go;
            }
            return null;
        }

        /// <summary>
        /// Drops null and destroyed entries; the CopyOtherDB prefix runs it on the source database
        /// before the copy.
        /// </summary>
        internal static void SanitizeObjectDb(ObjectDB odb)
        {
            if (odb?.m_items == null) return;
            int removed = odb.m_items.RemoveAll(go => go == null || go.Equals(null));
            if (removed <= 0) return;
            Plugin.Log.LogWarning("Removed " + removed + " null prefab(s) from ObjectDB.m_items.");
        }

        /// <summary>
        /// The second map is keyed by the SharedData object itself, so each pass that replaces that
        /// object adds an entry for the new one here.
        /// </summary>
        private static void RegisterInLookups(ObjectDB odb)
        {
            if (odb == null || Prefab == null || Prefab.Equals(null)) return;
            int hash = "VO_Hearthstone".GetStableHashCode();
            if (odb.m_itemByHash != null)
                odb.m_itemByHash[hash] = Prefab;
            var itemDrop = Prefab.GetComponent<ItemDrop>();
            if (itemDrop?.m_itemData?.m_shared != null && odb.m_itemByData != null)
                odb.m_itemByData[itemDrop.m_itemData.m_shared] = Prefab;
        }

        /// <summary>
        /// Clones the first available candidate, strips it down to a plain item and adds it to the
        /// database. Returns false when no candidate exists or the clone has no ItemDrop.
        /// </summary>
        private static bool CreatePrefab(ObjectDB odb)
        {
            if (_prefabCreated && Prefab != null && !Prefab.Equals(null))
                return true;

            GameObject source = null;
            string sourceName = null;
            foreach (string candidate in MeshPrefabCandidates)
            {
                source = odb.GetItemPrefab(candidate);
                if (source != null && !source.Equals(null))
                {
                    sourceName = candidate;
                    break;
                }
            }

            if (source == null)
            {
                Plugin.Log.LogError("No suitable vanilla item prefab found to clone for Hearthstone.");
                return false;
            }

            // Instantiating an inactive source gives an inactive clone whose components' Awake has
            // not run; the source's own active flag is restored right after.
            bool wasActive = source.activeSelf;
            source.SetActive(false);
            Prefab = Object.Instantiate(source);
            source.SetActive(wasActive);

            Prefab.name = "VO_Hearthstone";
            Prefab.SetActive(false);
            // Kept across scene loads so the static field does not point at a destroyed object
            // after a reload.
            Object.DontDestroyOnLoad(Prefab);

            if (Prefab.name.EndsWith("(Clone)", StringComparison.Ordinal))
                Prefab.name = "VO_Hearthstone";

            ItemDrop itemDrop = Prefab.GetComponent<ItemDrop>();
            // A clone without ItemDrop cannot serve as the item, so it is destroyed and Prefab
            // reset before reporting failure.
            if (itemDrop == null)
            {
                Plugin.Log.LogError("Cloned prefab has no ItemDrop (" + sourceName + ").");
                Object.Destroy(Prefab);
                Prefab = null;
                return false;
            }

            EnsureUniqueShared(itemDrop);
            ApplyItemStats(itemDrop.m_itemData.m_shared);

            // Template values: full uses and crafter ID 0, which makes spawned copies unclaimed
            // for IsOwnedBy, with the drop prefab pointing back at the prefab itself.
            itemDrop.m_itemData.m_durability = itemDrop.m_itemData.m_shared.m_maxDurability;
            itemDrop.m_itemData.m_quality = 1;
            itemDrop.m_itemData.m_stack = 1;
            itemDrop.m_itemData.m_crafterID = 0L;
            itemDrop.m_itemData.m_crafterName = string.Empty;
            itemDrop.m_itemData.m_dropPrefab = Prefab;
            itemDrop.m_itemData.m_equipped = false;
            itemDrop.m_autoPickup = true;
            itemDrop.m_autoDestroy = true;
            itemDrop.name = "VO_Hearthstone";

            ZNetView netView = Prefab.GetComponent<ZNetView>();
            if (netView != null)
            {
                netView.m_persistent = true;
                netView.m_distant = false;
                netView.m_type = ZDO.ObjectType.Default;
            }

            var piece = Prefab.GetComponent<Piece>();
            if (piece != null)
                Object.Destroy(piece);

            if (!odb.m_items.Contains(Prefab))
                odb.m_items.Add(Prefab);

            _prefabCreated = true;
            Plugin.Log.LogInfo("Created Hearthstone prefab from " + sourceName + " (own SharedData + ZNet hash 'VO_Hearthstone').");
            return true;
        }

        /// <summary>
        /// Finds the recipe in Recipe or by name in the database. It creates one only when none
        /// exists and all four materials are present. On every call it re-points the recipe at the
        /// current prefab and at the workbench, if one is found.
        /// </summary>
        private static void EnsureRecipe(ObjectDB odb)
        {
            if (Prefab == null || Prefab.Equals(null)) return;

            ItemDrop itemDrop = Prefab.GetComponent<ItemDrop>();
            if (itemDrop == null) return;

            const string recipeName = "Recipe_VO_Hearthstone";
            Recipe recipe = Recipe;
            if (recipe == null && odb.m_recipes != null)
            {
                foreach (Recipe r in odb.m_recipes)
                {
                    if (r != null && r.name == recipeName)
                    {
                        recipe = r;
                        break;
                    }
                }
            }

            CraftingStation workbench = FindWorkbench(odb);

            if (recipe == null)
            {
                GameObject resin = odb.GetItemPrefab("Resin");
                GameObject finewood = odb.GetItemPrefab("FineWood");
                GameObject greydwarf = odb.GetItemPrefab("GreydwarfEye");
                GameObject surtling = odb.GetItemPrefab("SurtlingCore");

                // With any material missing, no recipe is made and Recipe stays as it was; a later
                // TryRegister retries.
                if (resin == null || finewood == null || greydwarf == null || surtling == null)
                {
                    Plugin.Log.LogWarning("Missing recipe materials for Hearthstone.");
                    return;
                }

                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = itemDrop;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                // Costs 10 FineWood, 10 Resin, 5 GreydwarfEye and 2 SurtlingCore, with no extra
                // per level.
                recipe.m_resources = new[]
                {
                    NewReq(finewood, 10),
                    NewReq(resin, 10),
                    NewReq(greydwarf, 5),
                    NewReq(surtling, 2)
                };
                odb.m_recipes.Add(recipe);
                Plugin.Log.LogInfo("Added Hearthstone recipe.");
            }

            recipe.m_item = itemDrop;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = 1;
            // When no workbench is found, an existing station on the recipe is kept rather than
            // cleared.
            if (workbench != null)
                recipe.m_craftingStation = workbench;

            if (odb.m_recipes != null && !odb.m_recipes.Contains(recipe))
                odb.m_recipes.Add(recipe);

            Recipe = recipe;
            string stationName = workbench != null ? workbench.name + " / " + workbench.m_name : "NULL";
            Plugin.Log.LogInfo("Hearthstone recipe OK. Station=" + stationName);
        }

        private static Piece.Requirement NewReq(GameObject prefab, int amount) => new Piece.Requirement
        {
            m_resItem = prefab.GetComponent<ItemDrop>(),
            m_amount = amount,
            m_amountPerLevel = 0,
            m_recover = false
        };

        /// <summary>
        /// Prefers the piece_workbench prefab from the network scene. Without one, it scans
        /// existing recipes for a station whose object or display name contains "workbench",
        /// ignoring case. Returns null when neither search finds one.
        /// </summary>
        private static CraftingStation FindWorkbench(ObjectDB odb)
        {
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("piece_workbench");
                if (prefab != null)
                {
                    CraftingStation cs = prefab.GetComponent<CraftingStation>();
                    if (cs != null) return cs;
                }
            }

            if (odb?.m_recipes == null) return null;
            foreach (Recipe r in odb.m_recipes)
            {
                if (r?.m_craftingStation == null) continue;
                string prefabName = r.m_craftingStation.name;
                string name = r.m_craftingStation.m_name ?? string.Empty;
                if (prefabName == "piece_workbench"
                    || prefabName.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("workbench", StringComparison.OrdinalIgnoreCase) >= 0)
                    return r.m_craftingStation;
            }
            return null;
        }

        /// <summary>
        /// The Amber lookup stands as the sign that stock items are loaded; every TryRegister pass
        /// is gated on it.
        /// </summary>
        private static bool IsObjectDbReady(ObjectDB odb)
        {
            return odb.m_items != null
                && odb.m_items.Count > 0
                && odb.GetItemPrefab("Amber") != null;
        }
    }

    // ── Harmony Hooks ───────────────────────────────────────────────────────

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    internal static class ObjectDB_Awake_Patch
    {
        /// <summary>
        /// Runs after the database wakes; if items are not loaded yet, TryRegister does nothing.
        /// </summary>
        private static void Postfix(ObjectDB __instance) => HearthstoneItem.TryRegister(__instance);
    }

    /// <summary>
    /// The prefix strips destroyed entries from the source database before it is copied, and the
    /// postfix registers into the result.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    internal static class ObjectDB_CopyOtherDB_Patch
    {
        private static void Prefix(ObjectDB other) => HearthstoneItem.SanitizeObjectDb(other);
        private static void Postfix(ObjectDB __instance) => HearthstoneItem.TryRegister(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Registers with the database first so Prefab exists, then maps it into this scene; the
        /// second call returns early when TryRegister already mapped the hash.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            if (ObjectDB.instance != null)
                HearthstoneItem.TryRegister(ObjectDB.instance);
            HearthstoneItem.TryRegisterZNetScene(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateKnownRecipesList")]
    internal static class Player_UpdateKnownRecipesList_Patch
    {
        /// <summary>
        /// Re-adds the recipe whenever the game rebuilds the player's known-recipe list.
        /// </summary>
        private static void Postfix(Player __instance) => HearthstoneItem.UnlockKnownRecipe(__instance);
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class Player_OnSpawned_Patch
    {
        /// <summary>
        /// On spawn, each carried stone is relinked to the live prefab as its drop prefab.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            HearthstoneItem.UnlockKnownRecipe(__instance);
            if (__instance?.GetInventory() == null) return;
            foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
            {
                if (HearthstoneItem.IsHearthstone(item))
                    HearthstoneItem.EnsureDropPrefab(item);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    internal static class Player_GetAvailableRecipes_Patch
    {
        private static void Postfix(Player __instance, ref List<Recipe> available)
        {
            // Nothing is injected while the mod is disabled in config.
            if (!HearthstoneConfig.EnableMod.Value) return;
            HearthstoneItem.EnsureAvailable(__instance, available);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip))]
    internal static class ItemData_GetTooltip_Patch
    {
        /// <summary>
        /// A hearthstone's tooltip shows its uses and cooldown in place of the game's text.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            if (HearthstoneItem.IsHearthstone(item))
                __result = HearthstoneItem.BuildTooltip(item);
        }
    }
}
