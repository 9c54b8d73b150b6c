// Stand-in for the game's own classes that the plugin uses, written from its callers in src/ and
// the host example. Input buttons come from the stand-in Input, the inventory builds its panel
// layout and opens and closes, messages and effects are printed, and Localization translates the
// tokens the host gives it. The game itself is not rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In this stub, GetButtonDown reads fixed keys: E for "Use" and Tab for "Inventory". Any other
/// button name gives false. The game's own input instead looks names up in its table of key and
/// gamepad bindings, which players can rebind.
/// </summary>
public static class ZInput
{
    // Methods the plugin patches are kept out of line, so a patch reaches every caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) =>
        name == "Use" ? Input.GetKeyDown(KeyCode.E) : name == "Inventory" && Input.GetKeyDown(KeyCode.Tab);
}

public static class TextInput
{
    public static bool Visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => Visible;
}

public static class Console
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public static class Menu
{
    public static bool Visible;

    public static bool IsVisible() => Visible;
}

public class Chat
{
    public static Chat instance;
    public bool Focused;

    public bool HasFocus() => Focused;
}

public class InventoryGrid : MonoBehaviour { }

/// <summary>The inventory screen: its panels are laid out on a 1920×1080 screen as the game's
/// prefab would be, and it closes itself on the inventory or use key.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_info;
    public Button m_takeAllButton;
    private InventoryGrid m_playerGrid;

    private void Awake()
    {
        instance = this;
        var self = (RectTransform)transform;
        m_inventoryRoot = Panel(self, "root", Vector2.zero, Vector2.zero, Vector2.zero);
        m_inventoryRoot.anchorMax = new Vector2(1f, 1f);
        m_player = Panel(m_inventoryRoot, "Player", new Vector2(0.5f, 0.5f), new Vector2(0f, -180f), new Vector2(720f, 400f));
        Panel(m_player, "Bkg", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(720f, 400f));
        m_playerGrid = Panel(m_player, "PlayerGrid", new Vector2(0.5f, 0.5f), new Vector2(0f, 10f), new Vector2(640f, 320f))
            .gameObject.AddComponent<InventoryGrid>();
        m_container = Panel(m_inventoryRoot, "Container", new Vector2(0.5f, 0.5f), new Vector2(0f, 250f), new Vector2(720f, 360f));
        m_info = Panel(m_inventoryRoot, "Info", new Vector2(0.5f, 0.5f), new Vector2(-620f, 0f), new Vector2(420f, 760f));
        var takeAll = Panel(m_container, "TakeAll", new Vector2(1f, 0f), new Vector2(-12f, 12f), new Vector2(160f, 44f));
        takeAll.pivot = new Vector2(1f, 0f);
        m_takeAllButton = takeAll.gameObject.AddComponent<Button>();
        m_takeAllButton.onClick.AddListener(() => Engine.Print("[Game] Take all"));
        Panel(takeAll, "Text", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(160f, 44f)).gameObject.AddComponent<Text>().text = "Take all";
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private static RectTransform Panel(RectTransform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = anchor;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show()
    {
        m_inventoryRoot.gameObject.SetActive(true);
        Engine.Print("[Game] Inventory opened");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_inventoryRoot.gameObject.activeSelf) return;
        m_inventoryRoot.gameObject.SetActive(false);
        Engine.Print("[Game] Inventory closed");
    }

    private void Update()
    {
        if (IsVisible() && (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("Use"))) Hide();
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public void Message(MessageHud.MessageType type, string msg) => Engine.Print("[Message " + type + "] " + msg);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class Ship : MonoBehaviour { }

public class Vagon : MonoBehaviour { }

public struct ZDOID { }

public class EffectList
{
    public string m_name;

    public void Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID owner) =>
        Engine.Print("[Effect] " + m_name + " at " + basePos);
}

public class StatusEffect : Object { }

public class SE_Finder : StatusEffect
{
    public EffectList m_pingEffectNear = new EffectList { m_name = "ping near" };
    public EffectList m_pingEffectMed = new EffectList { m_name = "ping medium" };
    public EffectList m_pingEffectFar = new EffectList { m_name = "ping far" };
}

/// <summary>The game's status effects: one that is no finder, then the wishbone's finder.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect> { new StatusEffect(), new SE_Finder() };

    private void Awake() => instance = this;
}

public class Localization
{
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance { get; } = new Localization();

    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    internal void Clear() => m_words.Clear();

    /// <summary>Replaces each $token it knows with its text.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}
