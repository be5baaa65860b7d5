// Stand-in for Valheim's game side (assembly_valheim): the game session, the local player with its inventory,
// items on the ground, and the HUD parts the plugin calls. Messages are printed to standard output.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Game waits each frame until there is no local player, a character has been put in s_character
/// and the session is not a dedicated server, then makes that character the local player and calls
/// its OnSpawned. Items move between an Inventory's list and ItemDrop objects, whose Awake and
/// OnDestroy keep s_instances current, while the HUD classes only print text or flip flags.
/// </summary>
public class Game : MonoBehaviour
{
    /// <summary>The character that spawns in each world this program joins (none on a dedicated server).</summary>
    public static Player s_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => Debug.Log("Game started");

    private void Update()
    {
        if (Player.m_localPlayer != null || s_character == null || ZNet.instance.IsDedicated()) return;
        Player.m_localPlayer = s_character;
        s_character.OnSpawned();
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss,
        MistlandsMonsters, Dverger, AshlandsMonsters
    }

    public Faction m_faction;
    public bool m_boss;
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData)) return false;
        Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (!inventory.RemoveItem(item)) return false;
        ItemDrop.Spawn(item);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public long m_playerID = System.Random.Shared.NextInt64(1L, long.MaxValue);

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Debug.Log($"Player {m_playerName} spawned");
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
                                     Vector2i position, bool pickedUp, bool autoStack, bool silent)
    {
        var item = new ItemDrop.ItemData { m_stack = stack };
        item.m_shared.m_name = name;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>
    /// Always appends and returns true, since this stub has no grid or size limit, unlike the
    /// game's Inventory, which refuses items and returns false when it is full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class ItemDrop : MonoBehaviour
{
    /// <summary>The items lying on the ground.</summary>
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
    }

    public class SharedData
    {
        public string m_name = "";
    }

    public static ItemDrop Spawn(ItemData item)
    {
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.m_itemData = item;
        return drop;
    }

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool onlyOnce = false)
    {
        System.Console.WriteLine($"[MessageHud {type}] {text}");
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show(Container container, int activeGroup = 1) => m_visible = true;
    public void Hide() => m_visible = false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private bool m_focused;

    public bool HasFocus() => m_focused;
}

/// <summary>The game's console window; this program has none, so it is never open.</summary>
public class Console : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The game's text input dialog; this program has none, so it is never open.</summary>
public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

/// <summary>The selected language; the stand-in has no translation tables, so texts stay as they are.</summary>
public class Localization
{
    public static Localization instance;
    private readonly string m_language;

    public Localization(string language) { m_language = language; }

    public string GetSelectedLanguage() => m_language;
    public string Localize(string text) => text;
}
