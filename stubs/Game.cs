/*
 * Stand-in for the game's own classes, which can't run here: the item database, the network
 * scene's prefab table, items and inventories, the player with its action queue, the HUD's action
 * bar, the language table, the console and the input. Plain working bodies, and only what the
 * plug-in, its hooks and the example call.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>
    /// The same number for the same text in every run (FNV-1a over the characters).
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class StatusEffect : ScriptableObject
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = string.Empty;

        /// <summary>
        /// A copy that still shares the item's shared data.
        /// </summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        /// <summary>
        /// The text of the tooltip window, still in tokens: name, description and weight.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting) =>
            item.m_shared.m_name + "\n" + item.m_shared.m_description + "\n$item_weight: " + item.GetWeight().ToString("0.0");

        public enum ItemType
        {
            Material,
            Misc
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public string m_description = string.Empty;
            public string m_subtitle = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public bool m_teleportable = true;
            public float m_equipDuration;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain;
            public float m_durabilityDrain;
            public bool m_destroyBroken;
            public bool m_canBeReparied = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public bool m_questItem;
            public string m_dlc = string.Empty;
        }
    }
}

public class Inventory
{
    public readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_capacity = 32;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>
    /// False, and nothing added, when every slot is taken.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_capacity)
            return false;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    /// <summary>
    /// Only what is carried can bar a teleport: one item that can't teleport bars them all.
    /// </summary>
    public bool IsTeleportable() => m_inventory.TrueForAll(item => item.m_shared.m_teleportable);

    /// <summary>
    /// Nothing here listens for inventory changes.
    /// </summary>
    public void Changed()
    {
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ZDO
{
    public enum ObjectType
    {
        Default
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
}

/// <summary>
/// The item database: items and recipes, and lookups of items by name hash and by shared data.
/// </summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData =
        new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>
    /// Takes the other database's items and recipes in place of its own.
    /// </summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) =>
        m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
                m_itemByData[drop.m_itemData.m_shared] = item;
        }
    }
}

/// <summary>
/// The network scene's prefabs, looked up by the hash of their names.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) =>
        m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
}

public class PlayerProfile
{
    private Vector3 m_homePoint;
    private Vector3? m_customSpawnPoint;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;
    public Vector3 GetHomePoint() => m_homePoint;
    public void SetHomePoint(Vector3 point) => m_homePoint = point;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>
/// The words of the current language; a $token with no word stays as it is.
/// </summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    private Localization()
    {
        SetupLanguage("English");
    }

    public void SetupLanguage(string language)
    {
        m_words.Clear();
        AddWord("item_weight", "Weight");
        AddWord("msg_noteleport", "Something you carry can't be teleported.");
    }

    public void AddWord(string key, string text) => m_words[key] = text;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    /// <summary>
    /// Puts the given words in place of $1, $2 and so on after the tokens.
    /// </summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        Center
    }
}

/// <summary>
/// The console: commands kept by name, and a typed line run by its first word.
/// </summary>
public static class Terminal
{
    private static readonly Dictionary<string, Action<string[]>> s_commands =
        new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    public static void AddCommand(string name, string description, Action<string[]> run) => s_commands[name] = run;

    public static bool TryRunCommand(string line)
    {
        string[] args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || !s_commands.TryGetValue(args[0], out Action<string[]> run))
            return false;
        run(args);
        return true;
    }
}

/// <summary>
/// The buttons that the host holds down; the host holds one for a single frame, so a held button
/// is also one pressed this frame.
/// </summary>
public static class ZInput
{
    public static readonly HashSet<string> m_held = new HashSet<string>();

    public static bool GetButton(string name) => m_held.Contains(name);
    public static bool GetButtonDown(string name) => m_held.Contains(name);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Hide() => m_visible = false;
}

public class ProgressBar
{
    public float m_value;

    public void SetValue(float value) => m_value = value;
}

/// <summary>
/// The action bar: the game's own step shows the head of the local player's action queue while it
/// lasts longer than half a second.
/// </summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_actionBarRoot;
    public ProgressBar m_actionProgress;
    public Text m_actionName;

    public void Awake()
    {
        instance = this;
        m_actionBarRoot = new GameObject("ActionBar");
        m_actionBarRoot.SetActive(false);
        m_actionProgress = new ProgressBar();
        m_actionName = new Text();
    }

    public void Update() => UpdateActionProgress(Player.m_localPlayer);

    public void UpdateActionProgress(Player player)
    {
        player.GetActionProgress(out string name, out float progress, out Player.MinorActionData action);
        bool show = action != null && action.m_duration > 0.5f;
        m_actionBarRoot.SetActive(show);
        if (!show)
            return;
        m_actionProgress.SetValue(progress);
        m_actionName.text = Localization.instance.Localize(name);
    }
}

public class HitData
{
    public float m_damage;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;

    public bool IsDead() => m_health <= 0f;

    public void Damage(HitData hit) => m_health = Mathf.Max(0f, m_health - hit.m_damage);
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// The game's own use (eating, equipping) is not rebuilt here.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
    }
}

/// <summary>
/// Stands in for the animator behind a character: it keeps the flags it is given.
/// </summary>
public class CharacterAnimator
{
    public readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value) => m_bools[name] = value;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID = 1L;
    public string m_playerName = "Player";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public float m_actionQueuePause;
    public string m_actionAnimation;
    public CharacterAnimator m_zanim = new CharacterAnimator();
    public CraftingStation m_currentStation;
    public Vector3 m_moveDir;
    public Vector3 m_velocity;
    public bool m_inDodge;
    public bool m_running;
    public bool m_onGround = true;
    public bool m_teleporting;

    public class MinorActionData
    {
        public enum ActionType
        {
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
        public string m_progressText;
        public string m_animation;
    }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public bool InCutscene() => false;
    public bool InAttack() => false;
    public bool InDodge() => m_inDodge;
    public bool IsRunning() => m_running;
    public bool IsOnGround() => m_onGround;
    public bool IsTeleporting() => m_teleporting;
    public Vector3 GetMoveDir() => m_moveDir;
    public Vector3 GetVelocity() => m_velocity;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>
    /// Prints the message in the current language.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine(Localization.instance.Localize(msg));

    /// <summary>
    /// One frame: the held buttons set the move and dodge state, then the action queue runs.
    /// </summary>
    public void Update()
    {
        m_moveDir = ZInput.GetButton("Forward") ? Vector3.forward : Vector3.zero;
        m_inDodge = ZInput.GetButton("Dodge");
        transform.position += m_moveDir * Time.deltaTime;
        UpdateActionQueue(Time.deltaTime);
    }

    /// <summary>
    /// The game's own step: the head action's timer runs, and a finished action leaves the queue
    /// after a short pause.
    /// </summary>
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueuePause > 0f)
        {
            m_actionQueuePause -= dt;
            return;
        }
        if (m_actionQueue.Count == 0)
            return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time > action.m_duration)
        {
            m_actionQueue.RemoveAt(0);
            m_actionQueuePause = 0.05f;
        }
    }

    public void GetActionProgress(out string name, out float progress, out MinorActionData action)
    {
        action = m_actionQueue.Count > 0 ? m_actionQueue[0] : null;
        name = action?.m_progressText;
        progress = action != null && action.m_duration > 0f ? Mathf.Clamp01(action.m_time / action.m_duration) : 0f;
    }

    public void RemoveEquipAction(ItemDrop.ItemData item) => m_actionQueue.RemoveAll(action => action.m_item == item);

    public void ClearActionQueue() => m_actionQueue.Clear();

    /// <summary>
    /// Moves at once; false while a teleport is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
            return false;
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    /// <summary>
    /// The game's own known recipes come from the materials a player has met, which this world
    /// doesn't track.
    /// </summary>
    public void UpdateKnownRecipesList()
    {
    }

    public void OnSpawned() => UpdateKnownRecipesList();

    /// <summary>
    /// The known, enabled recipes that need no station or the station the player stands at.
    /// </summary>
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        CraftingStation station = GetCurrentCraftingStation();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe.m_enabled || recipe.m_item == null
                || !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name))
                continue;
            if (recipe.m_craftingStation == null
                || (station != null && recipe.m_craftingStation.m_name == station.m_name))
                available.Add(recipe);
        }
    }
}
