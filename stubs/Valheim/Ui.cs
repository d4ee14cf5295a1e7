// Stand-in for the game: the screens and input (Hud with the hover text, piece health and status effects, MessageHud,
// InventoryGui as a crafting window, StoreGui as a window of wares, Minimap, Menu, GameCamera, ZInput with its buttons bound to keys, key settings).
// Nothing is drawn; messages and pins are kept so the host can print them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public RectTransform m_healthPanel;
    public TMPro.TMP_Text m_healthText;
    public TMPro.TMP_Text m_hoverName;
    public bool m_userHidden;

    private TMPro.TMP_Text m_statusEffects;
    private TMPro.TMP_Text m_pieceHealth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("hudroot");
        m_healthPanel = new GameObject("healthpanel").AddComponent<RectTransform>();
        m_healthPanel.SetParent(m_rootObject.transform, false);
        m_healthText = new GameObject("healthtext").AddComponent<TMPro.TextMeshProUGUI>();
        m_healthText.transform.SetParent(m_healthPanel, false);
        m_hoverName = new GameObject("hovername").AddComponent<TMPro.TextMeshProUGUI>();
        m_hoverName.transform.SetParent(m_rootObject.transform, false);
        m_pieceHealth = new GameObject("piecehealth").AddComponent<TMPro.TextMeshProUGUI>();
        m_pieceHealth.transform.SetParent(m_rootObject.transform, false);
        // The status effects are a panel of their own, shown on the screen while the player has any.
        m_statusEffects = new GameObject("statuseffects").AddComponent<TMPro.TextMeshProUGUI>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        UpdateCrosshair(Player.m_localPlayer, 0f);
        // The health panel's number: the player's health, rounded up.
        m_healthText.text = "Health " + Mathf.CeilToInt(Player.m_localPlayer.GetHealth());
        UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects());
    }

    /// <summary>The player's status effects, each by its name, with the seconds left of one that runs out.</summary>
    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        var lines = new List<string>();
        foreach (StatusEffect se in statusEffects)
            if (!string.IsNullOrEmpty(se.m_name)) lines.Add(Localization.instance.Localize(se.m_name) + (se.m_ttl > 0f ? " " + Mathf.CeilToInt(se.GetRemaningTime()) + "s" : ""));
        m_statusEffects.text = string.Join("\n", lines);
    }

    /// <summary>Under the crosshair: the hover text of what the player looks at, if it has one; building, the health of the piece looked at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        GameObject hover = player.GetHoverObject();
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        // Of the hoverables on that object, the first with a text shows (a settler's own, not its Humanoid's empty one).
        string text = hoverable != null ? Array.Find(Array.ConvertAll(((Component)hoverable).GetComponents<Hoverable>(), h => h.GetHoverText()), t => !string.IsNullOrEmpty(t)) : null;
        m_hoverName.text = text != null ? Localization.instance.Localize(text) : "";
        WearNTear piece = player.InPlaceMode() && hover != null ? hover.GetComponentInParent<WearNTear>() : null;
        m_pieceHealth.text = piece != null ? "Piece health " + Mathf.RoundToInt(piece.GetHealthPercentage() * 100f) + "%" : "";
    }

    public static bool IsPieceSelectionVisible() { return false; }

    public static bool InRadial() { return false; }

    public void DamageFlash()
    {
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

    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        ShowMessage(MessageType.Center, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showText = true, bool showAnimation = true)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        m_messages.Add(amount > 0 ? text + " x" + amount : text);
    }
}

/// <summary>A hover text shown over a UI element.</summary>
public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public string m_topic = "";
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>A recipe in the crafting list, with the item it would upgrade (if any).</summary>
    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;

        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData data)
        {
            Recipe = recipe;
            ItemData = data;
        }
    }

    public static InventoryGui instance;

    public Container m_currentContainer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public int m_craftVariant;
    public bool m_multiCrafting;
    public bool m_touchMultiCrafting;
    public float m_craftTimer = -1f;
    public float m_craftDuration = 2f;
    public GameObject CraftingVibration;
    public TMPro.TMP_Text m_itemCraftType;
    public UnityEngine.UI.Button m_craftButton;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public GameObject[] m_uiGroups = new GameObject[0];
    private int m_activeGroup;
    public RecipeDataPair m_selectedRecipe;
    public List<Recipe> m_availableRecipes = new List<Recipe>();

    private bool m_visible;
    private GameObject m_window;
    private readonly List<RecipeDataPair> m_entries = new List<RecipeDataPair>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public bool IsContainerOpen() { return m_visible && m_currentContainer != null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        UpdateCraftingPanel();
    }

    /// <summary>Closes the window, stopping a craft; the player leaves the station.</summary>
    public void Hide()
    {
        m_visible = false;
        m_craftTimer = -1f;
        m_currentContainer = null;
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
        if (m_window != null) UnityEngine.Object.Destroy(m_window);
        m_window = null;
    }

    /// <summary>Shows one of the screen's tabs.</summary>
    public void SetActiveGroup(GameObject group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) m_activeGroup = index;
    }

    /// <summary>Fills a requirement row with the resource, the amount it takes and how much of it the player has.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier = 1)
    {
        if (req == null || req.m_resItem == null || req.GetAmount(quality) <= 0) return false;
        elementRoot.gameObject.SetActive(true);
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        elementRoot.GetComponentInChildren<UnityEngine.UI.Text>().text = Localization.instance.Localize(name) + " x" + req.GetAmount(quality) * craftMultiplier + " (have " + player.GetInventory().CountItems(name) + ")";
        return true;
    }

    public static void HideRequirement(Transform elementRoot)
    {
        elementRoot.gameObject.SetActive(false);
    }

    /// <summary>Refreshes the crafting panel: the recipes the player may craft here, and the selected one.</summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !m_visible) return;
        List<Recipe> recipes = new List<Recipe>();
        player.GetAvailableRecipes(ref recipes);
        UpdateRecipeList(recipes);
        UpdateRecipe(player, 0f);
    }

    /// <summary>Escape closes the window, the Inventory button opens it (crafting what needs no station) and closes it; while open, the selected recipe's panel follows the inventory.</summary>
    private void Update()
    {
        bool inventory = ZInput.GetButtonDown("Inventory");
        if (m_visible && (Input.GetKeyDown(KeyCode.Escape) || inventory)) Hide();
        else if (inventory && Player.m_localPlayer != null) Show(null);
        else if (m_visible && Player.m_localPlayer != null) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
        if (m_craftTimer < 0f || m_craftRecipe == null) return;
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer < m_craftDuration) return;
        m_craftTimer = -1f;
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    /// <summary>The window's list: each recipe to craft (not at an upgrader), and at a station each item of the inventory a recipe makes, to upgrade (below its top quality, but for an upgrader).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        m_availableRecipes = new List<Recipe>(recipes);
        Player player = Player.m_localPlayer;
        CraftingStation station = player.GetCurrentCraftingStation();
        m_entries.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (station == null || !station.m_upgrader) m_entries.Add(new RecipeDataPair(recipe, null));
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (station != null && item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && (station.m_upgrader || item.m_quality < item.m_shared.m_maxQuality))
                    m_entries.Add(new RecipeDataPair(recipe, item));
        }
        if (!m_entries.Contains(m_selectedRecipe)) m_selectedRecipe = default(RecipeDataPair);
        // The window: the station, the inventory, a button per entry (choosing it), the chosen one with its type line and what it takes, Craft.
        if (m_window != null) UnityEngine.Object.Destroy(m_window);
        m_window = new GameObject("Crafting");
        StoreGui.Add(m_window, station != null ? Localization.instance.Localize(station.m_name) : "Inventory", null);
        var carried = new List<string>();
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) carried.Add(Localization.instance.Localize(item.m_shared.m_name) + " x" + item.m_stack);
        StoreGui.Add(m_window, "Carrying: " + string.Join(", ", carried), null);
        foreach (RecipeDataPair entry in m_entries)
        {
            RecipeDataPair chosen = entry;
            StoreGui.Add(m_window, Label(entry), () => { m_selectedRecipe = chosen; UpdateCraftingPanel(); });
        }
        if (m_selectedRecipe.Recipe == null) return;
        StoreGui.Add(m_window, "Chosen: " + Label(m_selectedRecipe), null);
        m_itemCraftType = new GameObject("type").AddComponent<TMPro.TextMeshProUGUI>();
        m_itemCraftType.transform.SetParent(m_window.transform, false);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i] = StoreGui.Add(m_window, "", null);
        m_craftButton = StoreGui.Add(m_window, "Craft", OnCraftPressed).GetComponent<UnityEngine.UI.Button>();
        m_craftButton.gameObject.AddComponent<UITooltip>();
    }

    private static string Label(RecipeDataPair entry)
    {
        string name = Localization.instance.Localize(entry.Recipe.m_item.m_itemData.m_shared.m_name);
        return entry.ItemData != null ? "Upgrade " + name + " (quality " + entry.ItemData.m_quality + ")" : name + (entry.Recipe.m_amount > 1 ? " x" + entry.Recipe.m_amount : "");
    }

    /// <summary>The chosen recipe's panel: what it takes, and Craft pressable while the player has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (recipe == null || m_craftButton == null) return;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1, row = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
            if (row < m_recipeRequirementList.Length && SetupRequirement(m_recipeRequirementList[row].transform, req, player, true, quality)) row++;
        for (; row < m_recipeRequirementList.Length; row++) HideRequirement(m_recipeRequirementList[row].transform);
        m_craftButton.interactable = player.HaveRequirements(recipe, false, quality);
    }

    /// <summary>Starts crafting the selected recipe; DoCrafting runs when the timer ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    /// <summary>Crafts the recipe being made (else the selected one): takes its resources (for the next quality of an item upgraded) and gives the item, or raises its quality.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe ?? m_selectedRecipe.Recipe;
        ItemDrop.ItemData upgrade = m_craftRecipe != null ? m_craftUpgradeItem : m_selectedRecipe.ItemData;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        m_craftRecipe = null;
        if (recipe == null || recipe.m_item == null || !player.HaveRequirements(recipe, false, quality)) return;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem != null) player.GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(quality));
        }
        if (upgrade != null) upgrade.m_quality = quality;
        else player.GetInventory().AddItem(recipe.m_item.gameObject, recipe.m_amount);
        UpdateCraftingPanel();
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;
    public Trader.TradeItem m_selectedItem;
    public ItemDrop m_coinPrefab;

    /// <summary>The wares on show (the trader's items on sale now).</summary>
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();

    private bool m_visible;
    private GameObject m_window;

    private void Awake()
    {
        instance = this;
        GameObject coins = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        if (coins != null) m_coinPrefab = coins.GetComponent<ItemDrop>();
    }

    /// <summary>Escape closes the store.</summary>
    private void Update()
    {
        if (m_visible && Input.GetKeyDown(KeyCode.Escape)) Hide();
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
        FillList();
    }

    public void FillList()
    {
        m_itemList = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        if (m_selectedItem != null && !m_itemList.Contains(m_selectedItem)) m_selectedItem = null;
        ShowWindow();
    }

    public void Hide()
    {
        m_trader = null;
        m_visible = false;
        if (m_window != null) UnityEngine.Object.Destroy(m_window);
        m_window = null;
    }

    /// <summary>The store's window: the trader, the player's coins, a button per ware (choosing it), the chosen one, Buy and Sell.</summary>
    private void ShowWindow()
    {
        if (m_window != null) UnityEngine.Object.Destroy(m_window);
        m_window = new GameObject("Store");
        string coins = m_coinPrefab != null ? m_coinPrefab.m_itemData.m_shared.m_name : "";
        Add(m_trader != null ? m_trader.GetHoverName() : "", null);
        Add("Coins: " + (Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().CountItems(coins) : 0), null);
        foreach (Trader.TradeItem item in m_itemList)
        {
            Trader.TradeItem ware = item;
            Add(Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) + " x" + item.m_stack + ": " + item.m_price, () => { m_selectedItem = ware; ShowWindow(); });
        }
        if (m_selectedItem != null) Add("Chosen: " + Localization.instance.Localize(m_selectedItem.m_prefab.m_itemData.m_shared.m_name), null);
        Add("Buy", () => { BuySelectedItem(); FillList(); });
        Add("Sell", SellItem);
    }

    private void Add(string text, UnityEngine.Events.UnityAction onClick) { Add(m_window, text, onClick); }

    /// <summary>A text of a window (the crafting window's too), or a button labelled so when it does something; gives the text's or the button's object.</summary>
    internal static GameObject Add(GameObject window, string text, UnityEngine.Events.UnityAction onClick)
    {
        GameObject go = new GameObject(onClick != null ? "Button" : "Text"), label = go;
        go.transform.SetParent(window.transform, false);
        if (onClick != null)
        {
            go.AddComponent<UnityEngine.UI.Button>().onClick.AddListener(onClick);
            label = new GameObject("Text");
            label.transform.SetParent(go.transform, false);
        }
        label.AddComponent<UnityEngine.UI.Text>().text = text;
        return go;
    }

    /// <summary>Buys the selected item with the player's coins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BuySelectedItem()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedItem == null || player == null || m_trader == null) return;
        string coins = m_coinPrefab != null ? m_coinPrefab.m_itemData.m_shared.m_name : "";
        if (player.GetInventory().CountItems(coins) < m_selectedItem.m_price) return;
        if (player.GetInventory().AddItem(m_selectedItem.m_prefab.gameObject, m_selectedItem.m_stack))
        {
            player.GetInventory().RemoveItem(coins, m_selectedItem.m_price);
            m_trader.OnBought(m_selectedItem);
        }
    }

    /// <summary>The first item the player could sell (one with a value).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetSellableItem()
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
        if (m_coinPrefab != null) player.GetInventory().AddItem(m_coinPrefab.gameObject, price);
        if (m_trader != null) m_trader.OnSold();
        FillList();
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
        public Splatform.PlatformUserID m_author;
        public Sprite m_icon;
        public bool m_doubleSize;
        public bool m_animate;
        public float m_worldSize;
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

    public UnityEngine.UI.RawImage m_mapImageLarge;
    public GameObject m_largeRoot;
    public int m_textureSize = 2048;
    public float m_pixelSize = 12f;

    public MapMode m_mode;
    public List<PinData> m_pins = new List<PinData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<SpriteData> m_icons = new List<SpriteData>();

    private void Awake()
    {
        instance = this;
        m_largeRoot = new GameObject("large");
        m_largeRoot.transform.SetParent(transform, false);
        // A UI image has a RectTransform; the large map fills the screen.
        m_mapImageLarge = new GameObject("map_large", typeof(RectTransform)).AddComponent<UnityEngine.UI.RawImage>();
        m_mapImageLarge.transform.SetParent(m_largeRoot.transform, false);
        m_mapImageLarge.rectTransform.sizeDelta = new Vector2(Screen.width, Screen.height);
    }

    /// <summary>Where a world point lies on the map texture (0..1 each way).</summary>
    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        float size = m_textureSize * m_pixelSize;
        mx = p.x / size + 0.5f;
        my = p.z / size + 0.5f;
    }

    /// <summary>The world point under a screen point, the large map filling the screen.</summary>
    public Vector3 ScreenToWorldPoint(Vector3 screenPos)
    {
        Rect uv = m_mapImageLarge != null ? m_mapImageLarge.uvRect : new Rect(0f, 0f, 1f, 1f);
        float u = uv.x + screenPos.x / Mathf.Max(1, Screen.width) * uv.width;
        float v = uv.y + screenPos.y / Mathf.Max(1, Screen.height) * uv.height;
        float size = m_textureSize * m_pixelSize;
        return new Vector3((u - 0.5f) * size, 0f, (v - 0.5f) * size);
    }

    /// <summary>Opens the large map centred on the point.</summary>
    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        float mx, my;
        WorldToMapPoint(point, out mx, out my);
        if (m_mapImageLarge != null)
        {
            Rect uv = m_mapImageLarge.uvRect;
            m_mapImageLarge.uvRect = new Rect(mx - uv.width / 2f, my - uv.height / 2f, uv.width, uv.height);
        }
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

    /// <summary>The Map button opens the large map and closes it again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public static bool IsOpen() { return instance != null && instance.m_mode == MapMode.Large; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default(Splatform.PlatformUserID))
    {
        PinData pin = new PinData();
        pin.m_type = type;
        pin.m_name = name;
        pin.m_pos = pos;
        pin.m_save = save;
        pin.m_checked = isChecked;
        pin.m_ownerID = ownerID;
        pin.m_author = author;
        m_pins.Add(pin);
        return pin;
    }

    /// <summary>The map colour of a biome.</summary>
    public Color GetPixelColor(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return new Color(0.57f, 0.66f, 0.28f);
            case Heightmap.Biome.BlackForest: return new Color(0.42f, 0.45f, 0.25f);
            case Heightmap.Biome.Swamp: return new Color(0.64f, 0.45f, 0.31f);
            case Heightmap.Biome.Mountain: return Color.white;
            case Heightmap.Biome.Plains: return new Color(0.9f, 0.72f, 0.41f);
            case Heightmap.Biome.Mistlands: return new Color(0.2f, 0.2f, 0.2f);
            case Heightmap.Biome.AshLands: return new Color(0.69f, 0.19f, 0.19f);
            case Heightmap.Biome.DeepNorth: return new Color(0.85f, 0.9f, 1f);
            case Heightmap.Biome.Ocean: return new Color(0.2f, 0.3f, 0.6f);
            default: return Color.black;
        }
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

    // The large map's clicks, where ZInput.pointerPosition is: a double click puts a pin there, a right click takes
    // away the pin under the pointer (within 1 % of the map shown), a left click picks nothing here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapDblClick()
    {
        AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Icon0, "", true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnMapLeftClick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemovePinUnderPointer()
    {
        Vector3 at = ScreenToWorldPoint(ZInput.pointerPosition);
        float reach = m_mapImageLarge.uvRect.width * m_textureSize * m_pixelSize * 0.01f;
        m_pins.Remove(m_pins.Find(p => new Vector2(p.m_pos.x - at.x, p.m_pos.z - at.z).magnitude <= reach));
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

    public Camera m_camera;
    public float m_fov = 65f;
    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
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

    /// <summary>Follows the local player: behind their eyes, looking where they look.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.GetEyePoint() - player.GetLookDir() * m_distance;
        transform.rotation = Quaternion.LookRotation(player.GetLookDir());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
    }
}

/// <summary>The game's mouse cursor: locked to the view or free.</summary>
public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.Locked;

    public static bool Visible { get; set; }

    public static void Show() { Visible = true; }
}

/// <summary>The box that asks the player to type a line for a sign or a name (the start types none into it, so once asked it stays open).</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;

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

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_visible = true;
    }
}

/// <summary>The start screen (only there before a world is entered).</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// <summary>
/// The game's input: a map of named buttons to keys (the game's own buttons the plug-in reads, and those
/// mods add through Jötunn); a button is held or down as its key is on the engine's Input.
/// </summary>
public class ZInput
{
    public static ZInput instance = new ZInput();

    public static bool s_IsRebindActive;

    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>();

    /// <summary>The game's default keys for its own buttons: use, the map, the inventory, the alternative key, the two attacks, the hotbar, walking and crouching.</summary>
    public ZInput()
    {
        AddButton("Use", KeyCode.E);
        AddButton("JoyUse", KeyCode.JoystickButton0);
        AddButton("Map", KeyCode.M);
        AddButton("Inventory", KeyCode.Tab);
        AddButton("AltPlace", KeyCode.LeftShift);
        AddButton("Attack", KeyCode.Mouse0);
        AddButton("SecondaryAttack", KeyCode.Mouse1);
        for (int i = 1; i <= 8; i++) AddButton("Hotbar" + i, KeyCode.Alpha1 + (i - 1));
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Crouch", KeyCode.LeftControl);
    }

    /// <summary>Where the pointer is on the screen (nothing moves it here unless the host does).</summary>
    public static Vector3 pointerPosition { get; set; }

    /// <summary>Binds a button to a key (again, if it was bound).</summary>
    public void AddButton(string name, KeyCode key) { m_buttons[name] = key; }

    private static KeyCode KeyOf(string name)
    {
        return instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;
    }

    public static bool GetButton(string name) { KeyCode key = KeyOf(name); return key != KeyCode.None && Input.GetKey(key); }

    public static bool GetButtonDown(string name) { KeyCode key = KeyOf(name); return key != KeyCode.None && Input.GetKeyDown(key); }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }

    public static bool IsKeyCodeValid(KeyCode key) { return key != KeyCode.None; }

    public static string KeyCodeToDisplayName(KeyCode key) { return key.ToString(); }

    public string GetBoundKeyString(string name, bool emptyIfNotBound = false)
    {
        KeyCode key = KeyOf(name);
        if (key != KeyCode.None) return KeyCodeToDisplayName(key);
        return emptyIfNotBound ? "" : name;
    }
}

namespace Valheim.SettingsGui
{
    /// <summary>A row of the key settings: the button it binds and its place on the screen.</summary>
    public class KeySetting
    {
        public string m_keyName = "";
        public RectTransform m_keyTransform;
        public List<string> m_blockedButtons = new List<string>();
    }

    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new List<KeySetting>();
        public int m_keyCols = 2;
        public int m_keyRows;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
        }
    }
}
