// Stand-in for the game: build pieces and the world objects a player interacts with (pieces,
// tables, wear, containers, doors, beds, tombstones, traders, altars, stands, portals, wards,
// stations, spawners, projectiles).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Something that takes a line typed in the text box (a sign, a name).</summary>
public interface TextReceiver
{
    string GetText();

    void SetText(string text);
}

/// <summary>A building part a monster may attack.</summary>
public class StaticTarget : MonoBehaviour
{
}

public class Piece : StaticTarget
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_upgraderResource;

        /// <summary>What it takes for that quality: the amount for a new item, the amount per level for each level above.</summary>
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public bool m_allowedInDungeons;
    public bool m_groundPiece;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();

    public ZNetView m_nview;

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
    }

    private void OnDestroy()
    {
        s_allPieces.Remove(this);
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in s_allPieces)
        {
            if (Vector3.Distance(p, piece.transform.position) < radius) pieces.Add(piece);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview == null || !m_nview.IsValid() || GetCreator() != 0L) return;
        m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public bool IsPlacedByPlayer() { return GetCreator() != 0L; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() { return m_canBeRemoved; }
}

public class PieceTable : ScriptableObject
{
    public List<GameObject> m_pieces = new List<GameObject>();

    public HashSet<Piece> m_availablePieces = new HashSet<Piece>();

    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    private Piece m_selectedPiece;

    /// <summary>The piece chosen to build, while the table offers it.</summary>
    public Piece GetSelectedPiece() { return m_selectedPiece != null && m_availablePieces.Contains(m_selectedPiece) ? m_selectedPiece : null; }

    public void SetSelected(Piece piece) { m_selectedPiece = piece; }

    /// <summary>Rebuilds the pieces the player may build now (every enabled piece).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        // The game's PieceTable.UpdateAvailable offers only pieces whose recipes the player knows
        // and sorts them into build categories, and it takes hideUnavailable and noPlacementCost
        // into account. This stub ignores all four arguments and puts every enabled piece into a
        // single category list.
        m_availablePieces.Clear();
        m_availablePiecesByCategory.Clear();
        List<Piece> all = new List<Piece>();
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            all.Add(piece);
            m_availablePieces.Add(piece);
        }
        m_availablePiecesByCategory.Add(all);
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Iron
    }

    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    public float m_health = 100f;
    public MaterialType m_materialType;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
    public bool m_snowDamageImmune;
    public bool m_ashDamageImmune;
    public bool m_burnable = true;
    public bool m_supports = true;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;

    public ZNetView m_nview;
    public Piece m_piece;
    public Action m_onDestroyed;

    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    public float GetHealthPercentage() { return m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) / m_health) : 1f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // In the game, Damage sends an RPC that the ZDO's owner handles, so a hit from any client
        // reaches the piece, and damage modifiers apply first. This stub calls RPC_Damage
        // directly, so a hit made on a client that does not own the piece is lost.
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner()) return;
        ApplyDamage(hit.GetTotalDamage(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        if (health <= 0f) return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData, false);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Remove(ZDOMan.GetSessionID(), blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (!m_nview.IsOwner()) return;
        Destroy(null, blockDrop);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The game's WearNTear.Destroy drops the piece's build resources unless blockDrop is set.
        // This stub ignores blockDrop and hitData and drops nothing; it only zeroes health, fires
        // m_onDestroyed and the effect, and removes the object.
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        if (m_onDestroyed != null) m_onDestroyed();
        m_destroyedEffect.Create(transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    public ZNetView m_nview;
    public Inventory m_inventory;
    public Piece m_piece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        byte[] saved = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetByteArray(ZDOVars.s_items, null) : null;
        if (saved != null) m_inventory.Load(new ZPackage(saved));
    }

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>Writes the inventory into the ZDO (as the game does when it changes).</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }

    public bool IsInUse()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);
    }

    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player == null || !CheckAccess(player.GetPlayerID())) return false;
        // A tombstone is emptied at once, as its window's Take all does.
        if (GetComponent<TombStone>() != null) return TakeAll(player);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>Takes every item into the character's inventory; the tombstone's owner who empties it gets its boost.</summary>
    public bool TakeAll(Humanoid character)
    {
        character.GetInventory().MoveAll(m_inventory);
        Save();
        TombStone tomb = GetComponent<TombStone>();
        if (tomb != null && tomb.m_nview != null && tomb.m_nview.IsValid() && character is Player player && tomb.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == player.GetPlayerID()) tomb.GiveBoost();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        // The game's CheckAccess refuses a private chest to anyone but its creator and respects
        // wards. This stub grants every player access.
        return true;
    }
}

public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_consumeKey;
    public bool m_canNotBeClosed;
    public bool m_checkGuardStone = true;
    public EffectList m_lockedEffects = new EffectList();

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    /// <summary>Opens a closed door and closes an open one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0);
        if (state != 0 && m_canNotBeClosed) return false;
        if (state == 0 && m_keyItem != null)
        {
            string key = m_keyItem.m_itemData.m_shared.m_name;
            if (character.GetInventory().CountItems(key) == 0)
            {
                m_lockedEffects.Create(transform.position, transform.rotation);
                character.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
                return true;
            }
            if (m_consumeKey) character.GetInventory().RemoveItem(key, 1);
        }
        // The game's door stores 1 or -1 depending on the side it is opened from, so it swings
        // away from the player, and it changes state through an RPC to the owner. This stub
        // toggles between 0 and 1 on the local ZDO.
        m_nview.GetZDO().Set(ZDOVars.s_state, state == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;
    }

    public string GetHoverText() { return "$piece_bed"; }

    public string GetHoverName() { return "$piece_bed"; }

    /// <summary>
    /// Claims a free bed for the player (the owner sets it in RPC_SetOwner); the owner's bed becomes the spawn
    /// point, and once it is, the owner lies down in it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat) return false;
        Player player = human as Player;
        if (player == null) return false;
        if (!CheckExposure(player)) return false;
        if (GetOwner() == 0L) RPC_SetOwner(ZDOMan.GetSessionID(), player.GetPlayerID(), player.GetPlayerName());
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (GetOwner() != player.GetPlayerID() || profile == null) return true;
        if (profile.HaveCustomSpawnPoint() && profile.GetCustomSpawnPoint() == transform.position) player.AttachStart(transform, true);
        else
        {
            profile.SetCustomSpawnPoint(transform.position);
            player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        }
        return true;
    }

    /// <summary>A bed is used only under a roof.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckExposure(Player human)
    {
        // In the game a bed is also refused without a fire nearby or when the player is wet. This
        // stub checks only for a roof.
        if (Player.UnderRoof(transform.position)) return true;
        human.Message(MessageHud.MessageType.Center, "$msg_bedneedroof");
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetOwner(long sender, long uid, string name)
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_owner, uid);
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, name);
    }
}

public class TombStone : MonoBehaviour
{
    public StatusEffect m_lootStatusEffect;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
    }

    /// <summary>An emptied tombstone goes away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateDespawn()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Container container = GetComponent<Container>();
        if (container != null && container.GetInventory().NrOfItems() == 0) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>The owner who takes back everything gets the loot effect.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void GiveBoost()
    {
        if (m_lootStatusEffect != null && Player.m_localPlayer != null) Player.m_localPlayer.GetSEMan().AddStatusEffect(m_lootStatusEffect, true);
    }

    private void Update()
    {
        UpdateDespawn();
    }
}

public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_tooltip = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_requiredGlobalKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() { return m_name; }

    /// <summary>Opens the store for the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (StoreGui.instance != null) StoreGui.instance.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    /// <summary>The items on sale now: those whose global key (if any) is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> items = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)) items.Add(item);
        }
        return items;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item)
    {
        if (item != null && Player.m_localPlayer != null) item.m_buyPlayerEffects.Create(Player.m_localPlayer.transform.position, Quaternion.identity);
    }

    public void OnSold()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RandomTalk()
    {
    }
}

public class OfferingBowl : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public string m_useItemText = "";
    public float m_spawnBossMinDistance = 5f;
    public float m_spawnBossMaxDistance = 40f;
    public float m_spawnBossMaxYDistance = 9999f;
    public int m_getSolidHeightMargin = 1000;
    public Vector3 m_spawnAreaOffset;
    public float m_spawnYOffset = 1f;
    public bool m_enableSolidHeightCheck = true;
    public bool m_alertOnSpawn;
    public bool m_useItemStands;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;
    public GameObject m_bossPrefab;
    public float m_spawnBossDelay = 5f;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return false;
    }

    /// <summary>Offering the boss item: when the player has enough, they are taken and the boss is called.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(m_bossItem.m_itemData.m_shared.m_name) < m_bossItems) return false;
        Vector3 spawnPoint;
        if (!CanSpawnBoss(transform.position, out spawnPoint)) return false;
        user.GetInventory().RemoveItem(m_bossItem.m_itemData.m_shared.m_name, m_bossItems);
        RPC_SpawnBoss(ZDOMan.GetSessionID(), spawnPoint);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanSpawnBoss(Vector3 point, out Vector3 spawnPoint)
    {
        // The game searches for random points between the minimum and maximum distance and rejects
        // points that are not solid ground. This stub always takes the point at the midpoint
        // distance straight ahead and succeeds whenever a boss prefab is set.
        float distance = (m_spawnBossMinDistance + m_spawnBossMaxDistance) / 2f;
        spawnPoint = point + transform.forward * distance + Vector3.up * m_spawnYOffset;
        if (m_enableSolidHeightCheck && ZoneSystem.instance != null) spawnPoint.y = ZoneSystem.instance.GetGroundHeight(spawnPoint) + m_spawnYOffset;
        return m_bossPrefab != null;
    }

    /// <summary>The boss is called: it comes after the spawn delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnBoss(long senderId, Vector3 point)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (IsBossSpawnQueued()) return;
        m_bossSpawnPoint = point;
        m_spawnIn = m_spawnBossDelay;
        m_spawnQueued = true;
    }

    private Vector3 m_bossSpawnPoint;
    private bool m_spawnQueued;
    private float m_spawnIn;

    public bool IsBossSpawnQueued() { return m_spawnQueued; }

    private void Update()
    {
        if (!m_spawnQueued) return;
        m_spawnIn -= Time.deltaTime;
        if (m_spawnIn <= 0f) DelayedSpawnBoss();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedSpawnBoss()
    {
        m_spawnQueued = false;
        if (m_bossPrefab == null) return;
        GameObject boss = UnityEngine.Object.Instantiate(m_bossPrefab, m_bossSpawnPoint, Quaternion.identity);
        BaseAI ai = boss.GetComponent<BaseAI>();
        if (m_alertOnSpawn && ai != null) ai.Alert();
    }
}

public class ItemStand : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>How an item hangs on the stand: its offset and turn.</summary>
    [Serializable]
    public class OrientationSettings
    {
        public Vector3 m_position;
        public Vector3 m_rotation;
        public Vector3 m_scale = Vector3.one;
    }

    public List<OrientationSettings> m_orientations = new List<OrientationSettings>();

    /// <summary>Where an item hangs on the stand: its "attach" child, else the stand itself.</summary>
    public Transform GetAttach(ItemDrop.ItemData item)
    {
        Transform attach = Utils.FindChild(transform, "attach");
        return attach != null ? attach : transform;
    }

    /// <summary>The part of an item prefab shown on a stand: its "attach" child.</summary>
    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = Utils.FindChild(item.transform, "attach");
        return attach != null ? attach.gameObject : null;
    }

    /// <summary>The object to place for an attach prefab (the prefab itself here).</summary>
    public static GameObject GetAttachGameObject(GameObject prefab)
    {
        return prefab;
    }

    /// <summary>The ways the item may hang (every orientation of this stand).</summary>
    public void GetOrientationSettings(ItemDrop.ItemData item, ref List<OrientationSettings> settings)
    {
        settings.AddRange(m_orientations);
    }

    public string m_name = "";
    public StatusEffect m_guardianPower;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
    }

    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    public string GetAttachedItem()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_item, "") : "";
    }

    public bool HaveAttachment() { return GetAttachedItem().Length > 0; }

    /// <summary>Takes the attached item back into the player's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !HaveAttachment()) return false;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        if (prefab != null) user.GetInventory().AddItem(prefab, 1);
        m_nview.GetZDO().Set(ZDOVars.s_item, "");
        return true;
    }

    /// <summary>Hangs the item on the stand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment() || item.m_dropPrefab == null || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_item, item.m_dropPrefab.name);
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

public class Vegvisir : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "";
        public Minimap.PinType m_pinType;
    }

    public string m_name = "$piece_vegvisir";
    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();

    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    /// <summary>Reading the rune shows each of its locations on the map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        foreach (VegvisrLocation loc in m_locations)
        {
            ZoneSystem.LocationInstance found;
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation(loc.m_locationName, transform.position, out found) && Minimap.instance != null)
                Minimap.instance.DiscoverLocation(found.m_position, loc.m_pinType, loc.m_pinName, true);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

public class Teleport : MonoBehaviour, Hoverable, Interactable
{
    public string m_hoverText = "$location_enter";
    public string m_enterText = "";
    public Teleport m_targetPoint;

    public string GetHoverText() { return m_hoverText; }

    public string GetHoverName() { return ""; }

    /// <summary>Takes the player to the target point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_targetPoint == null) return false;
        Player player = character as Player;
        return player != null && player.TeleportTo(m_targetPoint.transform.position, m_targetPoint.transform.rotation, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>A portal: linked to a free one of the same tag, it takes the local player who steps within 1 m of it there.</summary>
public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    private bool m_near;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        // In the game, portals are paired by the server rather than by each client's Update. This
        // stub links any two unlinked portals that share a prefab and tag, taking the first match
        // it finds.
        if (Linked(zdo) == null)
            foreach (ZDO other in ZDOMan.instance.m_objectsByID.Values)
                if (other != zdo && other.GetPrefab() == zdo.GetPrefab() && other.GetString("tag") == zdo.GetString("tag") && Linked(other) == null)
                {
                    zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, other.m_uid);
                    other.SetConnection(ZDOExtraData.ConnectionType.Portal, zdo.m_uid);
                    break;
                }
        Player p = Player.m_localPlayer;
        bool near = p != null && Vector3.Distance(p.transform.position, transform.position) < 1f;
        // The game refuses to teleport a player carrying items that cannot go through portals.
        // This stub teleports regardless of the player's inventory.
        if (near && !m_near) Teleport(p);
        m_near = near;
    }

    private static ZDO Linked(ZDO zdo) { return ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)); }

    /// <summary>Puts the player 1.5 m in front of the linked portal.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Teleport(Player player)
    {
        ZDO target = Linked(m_nview.GetZDO());
        if (target != null) player.TeleportTo(target.GetPosition() + target.GetRotation() * Vector3.forward * 1.5f, target.GetRotation(), true);
    }
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }
}

public class Fermenter : MonoBehaviour
{
    /// <summary>
    /// In the game, Fermenter, CookingStation, Beehive and Turret register their RPCs and read
    /// their ZDO state in Awake. In this stub, these four Awake methods do nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class CookingStation : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class Beehive : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class Turret : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

/// <summary>The health of an object that keeps it in its ZDO (a destructible, a rock): its owner takes a hit off it; with none left the object goes.</summary>
internal static class ObjectHealth
{
    internal static void TakeHit(ZNetView nview, float fullHealth, HitData hit)
    {
        if (!nview.IsOwner()) return;
        float health = nview.GetZDO().GetFloat(ZDOVars.s_health, fullHealth) - hit.GetTotalDamage();
        nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance.Destroy(nview.gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 1f;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        ObjectHealth.TakeHit(m_nview, m_health, hit);
    }
}

public class MineRock : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Hit(ZDOMan.GetSessionID(), hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Hit(long sender, HitData hit, int index)
    {
        ObjectHealth.TakeHit(m_nview, m_health, hit);
    }
}

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit, 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        ObjectHealth.TakeHit(m_nview, m_health, hit);
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f;

    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Makes the creature where the spawner stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        return go.GetComponent<ZNetView>();
    }
}

public class SpawnArea : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
        public int m_minLevel = 1;
        public int m_maxLevel = 1;
    }

    private static readonly System.Random s_random = new System.Random();

    public List<SpawnData> m_prefabs = new List<SpawnData>();
    public float m_spawnRadius = 2f;

    /// <summary>Makes one creature, chosen by weight, within the spawn radius.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SpawnOne()
    {
        float total = 0f;
        foreach (SpawnData d in m_prefabs) total += d.m_weight;
        float pick = (float)(s_random.NextDouble() * total);
        foreach (SpawnData d in m_prefabs)
        {
            pick -= d.m_weight;
            if (pick > 0f || d.m_prefab == null) continue;
            Vector3 at = transform.position + new Vector3((float)(s_random.NextDouble() * 2.0 - 1.0) * m_spawnRadius, 0f, (float)(s_random.NextDouble() * 2.0 - 1.0) * m_spawnRadius);
            UnityEngine.Object.Instantiate(d.m_prefab, at, Quaternion.identity);
            return true;
        }
        return false;
    }
}

/// <summary>Something shot or thrown: set off by its owner with a velocity and a hit.</summary>
public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public float m_gravity;
    public GameObject m_spawnOnHit;
    public bool m_didHit;

    public Character m_owner;

    private Vector3 m_vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    /// <summary>A frame of flight: gravity pulls it down, and the first thing on its way (not its thrower) is hit.</summary>
    private void Update()
    {
        if (m_didHit) return;
        m_vel += Vector3.down * (m_gravity * Time.deltaTime);
        Vector3 step = m_vel * Time.deltaTime;
        RaycastHit[] hits = Physics.RaycastAll(transform.position, step, step.magnitude, -1, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (m_owner != null && hit.collider.GetComponentInParent<Character>() == m_owner) continue;
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        transform.position += step;
    }

    /// <summary>Something is hit: a character takes the projectile's damage, and the projectile is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        if (m_spawnOnHit != null) UnityEngine.Object.Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null && target != m_owner)
        {
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            hit.m_point = hitPoint;
            hit.m_dir = m_vel.normalized;
            hit.SetAttacker(m_owner);
            target.Damage(hit);
        }
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;

    private Character m_owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ShouldHit(Collider collider)
    {
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        return target != null && target != m_owner;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!ShouldHit(collider)) return false;
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = hitPoint;
        hit.SetAttacker(m_owner);
        collider.GetComponentInParent<Character>().Damage(hit);
        return true;
    }
}

/// <summary>A lit fire's smoke: a puff each second, each lasting 10 s (the stand-in's fires burn without fuel).</summary>
public class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < 1f) return;
        m_time -= 1f;
        Spawn(Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(float time)
    {
        if (m_smokePrefab != null) UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(m_smokePrefab, transform.position, Quaternion.identity), 10f);
    }
}

/// <summary>A fire: its lit look at each detail level.</summary>
public class Fireplace : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_enabledObjectLow;
    public GameObject m_enabledObjectHigh;
}

/// <summary>A seat a player can sit on.</summary>
public class Chair : MonoBehaviour
{
}

/// <summary>A sign with a line of text.</summary>
public class Sign : MonoBehaviour
{
    public TMPro.TMP_Text m_textWidget;
}

/// <summary>A smelter or kiln.</summary>
public class Smelter : MonoBehaviour
{
    public GameObject m_enabledObject;
    public GameObject m_disabledObject;
    public GameObject m_haveFuelObject;
    public GameObject m_haveOreObject;
    public GameObject m_noOreObject;
}

/// <summary>A piece that extends a crafting station (raising its level).</summary>
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

/// <summary>A boss's stone in the start temple.</summary>
public class BossStone : MonoBehaviour
{
}

/// <summary>What an object drops when it is destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A standing tree.</summary>
public class TreeBase : MonoBehaviour
{
}

/// <summary>A felled tree's log.</summary>
public class TreeLog : MonoBehaviour
{
}

/// <summary>Something picked by hand (berries, mushrooms, stones).</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
}

/// <summary>A sapling or crop growing.</summary>
public class Plant : MonoBehaviour
{
    public string m_name = "";
    public GameObject[] m_grownPrefabs = new GameObject[0];
}

/// <summary>Loot that appears in a place (a chest's or a dungeon's).</summary>
public class LootSpawner : MonoBehaviour
{
}
