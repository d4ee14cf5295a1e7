// Stand-in for the game: the screens and input (Hud, MessageHud, InventoryGui, StoreGui, Minimap,
// Menu, GameCamera, ZInput, key settings). Nothing is drawn; messages and pins are kept so the
// host can print them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public bool m_userHidden;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
    }

    public static bool IsPieceSelectionVisible() { return false; }

    public static bool InRadial() { return false; }

    public void DamageFlash()
    {
    }

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    /// <summary>Every message shown, in order; the host prints and empties it.</summary>
    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showText = true)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        m_messages.Add(amount > 0 ? text + " x" + amount : text);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Container m_currentContainer;
    public KeyValuePair<Recipe, ItemDrop.ItemData> m_selectedRecipe;
    public List<Recipe> m_availableRecipes = new List<Recipe>();

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, 0f);
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes = new List<Recipe>(recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    /// <summary>Crafts the selected recipe: takes its resources and gives the item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe.Key;
        if (recipe == null || recipe.m_item == null || !player.HaveRequirements(recipe, false, 1)) return;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem != null) player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        }
        player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show(Trader trader)
    {
        m_trader = trader;
        m_visible = true;
    }

    public void Hide()
    {
        m_trader = null;
        m_visible = false;
    }

    /// <summary>Buys the selected item with the player's coins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || player == null || m_trader == null) return;
        if (player.GetInventory().CountItems("$item_coins") < m_selectedItem.m_price) return;
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack))
        {
            player.GetInventory().RemoveItem("$item_coins", m_selectedItem.m_price);
            m_trader.OnBought(m_selectedItem);
        }
    }

    /// <summary>The first item the player could sell (one with a value).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (item.m_shared.m_value > 0f) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SellItem()
    {
        ItemDrop.ItemData item = GetSellableItem();
        Player player = Player.m_localPlayer;
        if (item == null || player == null) return;
        int price = (int)(item.m_shared.m_value * item.m_stack);
        player.GetInventory().RemoveItem(item);
        GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (coins != null) player.GetInventory().AddItem(coins, price);
    }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon3,
        Death,
        Bed,
        Boss,
        Player,
        Ping,
        EventArea,
        None
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;

    public MapMode m_mode;
    public List<PinData> m_pins = new List<PinData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<SpriteData> m_icons = new List<SpriteData>();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        SetMapMode(MapMode.Small);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        PinData pin = new PinData();
        pin.m_type = type;
        pin.m_name = name;
        pin.m_pos = pos;
        pin.m_save = save;
        pin.m_checked = isChecked;
        pin.m_ownerID = ownerID;
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }

    public void DiscoverLocation(Vector3 pos, PinType type, string name, bool showMap)
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_name == name && pin.m_pos == pos) return;
        }
        AddPin(pos, type, name, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;

    private bool m_visible;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLogout()
    {
        OnLogoutYes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLogoutYes()
    {
        if (Game.instance != null) Game.instance.Logout();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnQuit()
    {
        OnQuitYes();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnQuitYes()
    {
        if (Game.instance != null) Game.instance.Logout();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    // CAMERA-PENDING: m_camera (a Camera) comes in once the Unity stand-in has Camera.

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
        UpdateMouseCapture();
    }

    public static bool InFreeFly() { return false; }

    /// <summary>Follows the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        if (Player.m_localPlayer != null) transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
    }
}

public class ZInput
{
    public static ZInput instance = new ZInput();

    public static bool s_IsRebindActive;

    /// <summary>Where the pointer is on the screen (nothing moves it here unless the host does).</summary>
    public static Vector3 pointerPosition { get; set; }

    public static bool GetButton(string name) { return false; }

    public static bool GetButtonDown(string name) { return false; }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }

    public static bool IsKeyCodeValid(KeyCode key) { return key != KeyCode.None; }

    public static string KeyCodeToDisplayName(KeyCode key) { return key.ToString(); }

    public string GetBoundKeyString(string name, bool emptyIfNotBound = false) { return emptyIfNotBound ? "" : name; }
}

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
        }
    }
}
