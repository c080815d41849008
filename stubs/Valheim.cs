// Stand-in for the game Valheim's own types that the plug-in uses (global namespace): players,
// inventories, items, prefab registries, the world clock and the game's windows. Messages,
// chat lines and dropped items are printed, since nothing is drawn here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_playerName = "";

    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>Called by the host once the local player has spawned in the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Debug.Log("[Game] " + m_playerName + " spawned.");
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
        }
    }

    /// <summary>
    /// Only logs the drop and returns null; the game spawns the item in the world and returns its
    /// ItemDrop.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        Debug.Log("[Game] Dropped " + amount + " " + Localization.instance?.Localize(item.m_shared.m_name) + " on the ground.");
        return null;
    }

    /// <summary>Each copy of an item object carries its own item data.</summary>
    internal override Component CloneFor(GameObject target)
    {
        var copy = (ItemDrop)base.CloneFor(target);
        copy.m_itemData = m_itemData.Clone();
        copy.m_itemData.m_dropPrefab = m_itemData.m_dropPrefab ?? gameObject;
        return copy;
    }
}

/// <summary>A player's 8x4 inventory: stacks are topped up first, then free slots are filled.</summary>
public class Inventory
{
    private const int Slots = 8 * 4;
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => items;

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int room = items.Where(i => Same(i, item)).Sum(i => Math.Max(0, max - i.m_stack)) + (Slots - items.Count) * max;
        return stack <= room;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData existing in items.Where(i => Same(i, item)))
        {
            int moved = Math.Min(left, max - existing.m_stack);
            if (moved <= 0) continue;
            existing.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData slot = item.Clone();
            slot.m_stack = Math.Min(left, max);
            items.Add(slot);
            left -= slot.m_stack;
        }
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) items.Remove(item);
    }

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant;
}

/// <summary>The item prefabs the game knows; the host fills m_items.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

/// <summary>All network prefabs by name; the host fills m_prefabs.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

/// <summary>Turns "$token" names into the display names the host registers.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public void AddWord(string key, string value) => words[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith("$")) return text;
        return words.TryGetValue(text.Substring(1), out string word) ? word : text;
    }
}

/// <summary>The world clock, which runs on with the frames.</summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public double m_totalSeconds;

    private void Awake() => instance = this;
    private void Update() => m_totalSeconds += Time.deltaTime;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => Debug.Log("[Message " + type + "] " + text);
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public GUIFramework.GuiInputField m_input;

    private void Awake()
    {
        instance = this;
        m_input = gameObject.AddComponent<GUIFramework.GuiInputField>();
    }

    public void AddString(string text) => Debug.Log("[Chat] " + text);

    /// <summary>Sends the line typed into m_input, then empties it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input.text;
        if (!string.IsNullOrEmpty(text)) AddString((Player.m_localPlayer?.GetPlayerName() ?? "") + ": " + text);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private void Awake() => instance = this;
    public void OnClose() { }
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
    internal Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_playerGrid = gameObject.AddComponent<InventoryGrid>();
        m_playerGrid.m_inventory = Player.m_localPlayer?.GetInventory();
    }

    /// <summary>A right click on an item of the grid: the game would use or equip it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item)
    {
        Debug.Log("[Game] Used " + Localization.instance.Localize(item?.m_shared.m_name));
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go) { }
}

public class TextInput : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

public class StoreGui : MonoBehaviour
{
    /// <summary>
    /// Always false here; the game reports whether the trader window is open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => false;
}

/// <summary>A server-synced list of names; the plug-in only passes it to its compatibility helpers.</summary>
public class SyncedList { }

public static class Utils
{
    public static byte[] Decompress(byte[] data)
    {
        using (var input = new System.IO.MemoryStream(data))
        using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
        using (var output = new System.IO.MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }
}
