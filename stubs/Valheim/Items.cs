// Stand-in for the game: items (ItemDrop and its ItemData), inventories, the object database,
// recipes, crafting stations and effect lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Ammo,
            Misc
        }

        public enum AiTarget
        {
            Enemy
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public int m_toolTier;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public float m_armor;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public string m_description = "";
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
            public float m_movementModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public PieceTable m_buildPieces;
            public GameObject m_spawnOnHitTerrain;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public AiTarget m_aiTargetType;
            public EffectList m_triggerEffect = new EffectList();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public float m_lastAttackTime;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            // worldLevel is ignored here, while the game adds armor for the world level on top;
            // for example, armor 10, 2 per level and quality 3 give 14.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // worldLevel is ignored here, while the game also raises damage with the world level;
            // quality 1 returns the base damages unchanged.
            HitData.DamageTypes damages = m_shared.m_damages;
            if (quality > 1)
            {
                HitData.DamageTypes per = m_shared.m_damagesPerLevel;
                per.Modify(quality - 1);
                damages.m_damage += per.m_damage;
                damages.m_blunt += per.m_blunt;
                damages.m_slash += per.m_slash;
                damages.m_pierce += per.m_pierce;
                damages.m_chop += per.m_chop;
                damages.m_pickaxe += per.m_pickaxe;
                damages.m_fire += per.m_fire;
                damages.m_frost += per.m_frost;
                damages.m_lightning += per.m_lightning;
                damages.m_poison += per.m_poison;
                damages.m_spirit += per.m_spirit;
            }
            return damages;
        }

        /// <summary>
        /// Quality is ignored here, while in the game each level above one adds the item's
        /// durability per level.
        /// </summary>
        public float GetMaxDurability() { return m_shared.m_maxDurability; }

        public Sprite GetIcon()
        {
            // Here the variant is clamped and an empty icon array gives null, while the game
            // indexes the icons by variant directly.
            return m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }
    }

    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData.m_dropPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject)) ?? gameObject : gameObject;
        if (m_nview != null && m_nview.IsValid())
        {
            m_itemData.m_stack = m_nview.GetZDO().GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        }
        s_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public static void OnCreateNew(GameObject go)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop != null) OnCreateNew(drop);
    }

    public static void OnCreateNew(ItemDrop item)
    {
        // Durability is always set to 100 here, while the game sets it to the item's maximum
        // durability.
        item.m_itemData.m_durability = 100f;
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_itemData.m_shared.m_name; }

    public string GetHoverName() { return m_itemData.m_shared.m_name; }

    /// <summary>Picks the item up into the character's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        // Here a clone goes straight into the inventory and the object is destroyed, while the
        // game hands the pickup to the character.
        if (repeat || m_nview == null || !m_nview.IsValid()) return false;
        if (!character.GetInventory().AddItem(m_itemData.Clone())) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) { return false; }
}

/// <summary>A weapon's attack: its animation, what it shoots (how fast, whether the item itself goes with it) and how far and wide a swing reaches.</summary>
[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public bool m_requiresReload;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public bool m_consumeItem;
    public float m_attackRange = 1.5f;
    public float m_attackAngle = 90f;

    /// <summary>The swing lands: each other living character whose body is within reach, in the arc in front of the attacker, takes the weapon's damage (a creature's swing, only its enemies); so does a piece or destructible there.</summary>
    public void DoMeleeAttack(Humanoid character, ItemDrop.ItemData weapon)
    {
        // Targets are picked here by flat distance and angle rather than by the game's physics
        // casts, and the damage isn't scaled by the attacker's skill as in the game.
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = target.transform.position - character.transform.position;
            to.y = 0f;
            CapsuleCollider body = target.GetComponent<CapsuleCollider>();
            if (target == character || target.IsDead() || (!character.IsPlayer() && !BaseAI.IsEnemy(character, target)) || to.magnitude > m_attackRange + (body != null ? body.radius : 0f) || Vector3.Angle(character.transform.forward, to) > m_attackAngle / 2f) continue;
            HitData hit = new HitData();
            hit.m_damage = weapon.GetDamage(weapon.m_quality, 0f);
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = to.normalized;
            hit.m_skill = weapon.m_shared.m_skillType;
            hit.m_hitType = character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.Undefined;
            hit.SetAttacker(character);
            target.Damage(hit);
        }
        // It lands on the nearest piece or destructible in that arc too, within reach of its footprint (a box collider's half diagonal).
        var things = new List<MonoBehaviour>(UnityEngine.Object.FindObjectsOfType<WearNTear>());
        things.AddRange(UnityEngine.Object.FindObjectsOfType<Destructible>());
        MonoBehaviour thing = null;
        float nearest = float.MaxValue;
        foreach (MonoBehaviour c in things)
        {
            Vector3 to = c.transform.position - character.transform.position;
            to.y = 0f;
            BoxCollider box = c.GetComponent<BoxCollider>();
            float reach = m_attackRange + (box != null ? 0.5f * new Vector2(box.size.x * c.transform.lossyScale.x, box.size.z * c.transform.lossyScale.z).magnitude : 0f);
            if (to.magnitude > reach || to.magnitude >= nearest || Vector3.Angle(character.transform.forward, to) > m_attackAngle / 2f) continue;
            thing = c;
            nearest = to.magnitude;
        }
        if (thing == null) return;
        HitData pieceHit = new HitData();
        pieceHit.m_damage = weapon.GetDamage(weapon.m_quality, 0f);
        pieceHit.m_point = thing.transform.position;
        pieceHit.m_skill = weapon.m_shared.m_skillType;
        pieceHit.SetAttacker(character);
        if (thing is WearNTear wnt) wnt.Damage(pieceHit);
        else ((Destructible)thing).Damage(pieceHit);
    }

    /// <summary>The throw: the projectile leaves the attacker's eyes the way they look, carrying the weapon's damage; a thrown item is one fewer.</summary>
    public void DoProjectileAttack(Humanoid character, ItemDrop.ItemData weapon)
    {
        Player player = character as Player;
        Vector3 dir = player != null ? player.GetLookDir() : character.transform.forward;
        Vector3 from = player != null ? player.GetEyePoint() : character.GetCenterPoint();
        // The projectile leaves exactly along the look direction here, while the game scatters it
        // by the weapon's accuracy.
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, from, Quaternion.LookRotation(dir));
        HitData hit = new HitData();
        hit.m_damage = weapon.GetDamage(weapon.m_quality, 0f);
        hit.m_skill = weapon.m_shared.m_skillType;
        hit.SetAttacker(character);
        go.GetComponent<IProjectile>()?.Setup(character, dir * m_projectileVel, 0f, hit, weapon, null);
        if (!m_consumeItem) return;
        character.GetInventory().RemoveOneItem(weapon);
        if (!character.GetInventory().ContainsItem(weapon)) character.UnequipItem(weapon);
    }
}

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;

    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public int NrOfItems() { return m_inventory.Count; }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(i => i.m_equipped);
    }

    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }

    public ItemDrop.ItemData GetItem(string name)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) return item;
        }
        return null;
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        }
        return count;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    /// <summary>Room for the amount: the free space of matching stacks plus empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name == item.m_shared.m_name && it.m_quality == item.m_quality) room += it.m_shared.m_maxStackSize - it.m_stack;
        }
        return room >= stack;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && CanAddItem(drop.m_itemData, stack);
    }

    /// <summary>Adds the item, filling matching stacks first and then empty slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left <= 0) break;
            if (it.m_shared.m_name != item.m_shared.m_name || it.m_quality != item.m_quality) continue;
            int move = Mathf.Min(it.m_shared.m_maxStackSize - it.m_stack, left);
            if (move <= 0) continue;
            it.m_stack += move;
            left -= move;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            stack.m_gridPos = FindEmptySlot();
            stack.m_equipped = false;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool something = false, bool worldLevel = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        return prefab != null ? AddItem(prefab, stack, quality, variant, crafterID, crafterName, position, pickedUp) : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool worldLevel = false)
    {
        return AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp);
    }

    /// <summary>
    /// Here position, pickedUp and the world-level flags are ignored, and the first stack with that
    /// name is returned, not always the one just added; the game places the item at a valid given
    /// position and returns the item it added.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp = false, bool something = false, bool worldLevel = false)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        if (!AddItem(item)) return null;
        return GetItem(item.m_shared.m_name);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Removes the amount of the named item, smallest stacks last.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || (itemQuality >= 0 && item.m_quality != itemQuality)) continue;
            int take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (AddItem(item)) fromInventory.RemoveItem(item);
        }
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    public void Changed(bool save, bool notify)
    {
        if (notify) m_onChanged?.Invoke();
    }

    /// <summary>Writes every item: its prefab, stack, durability, slot, and the rest it carries.</summary>
    public void Save(ZPackage pkg)
    {
        // No format version leads the data here, and world level and the picked-up flag aren't
        // written, so these bytes don't match the game's inventory save.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    /// <summary>Reads what Save wrote; items whose prefab is unknown are dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_gridPos = pos;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        VanillaPrefabs.AddTo(this);
        UpdateRegisters();
    }

    /// <summary>Takes over another database's content (as the game does when a world loads).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        // A miss falls back to scanning the item list and caches what it finds, so prefabs added
        // without UpdateRegisters are still found; the game's lookup uses only the registered
        // table.
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        foreach (GameObject go in m_items)
        {
            if (go != null && go.name.GetStableHashCode() == hash)
            {
                m_itemByHash[hash] = go;
                return go;
            }
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
        {
            if (se != null && se.NameHash() == nameHash) return se;
        }
        return null;
    }

    /// <summary>A terrain tool's operation by its piece name (from the tools' piece tables).</summary>
    public bool TryGetTerrainOp(string name, out TerrainOp op)
    {
        foreach (GameObject go in m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            if (table == null) continue;
            foreach (GameObject piece in table.m_pieces)
            {
                if (piece == null || piece.name != name) continue;
                op = piece.GetComponent<TerrainOp>();
                if (op != null) return true;
            }
        }
        op = null;
        return false;
    }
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

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    private static readonly List<CraftingStation> s_allStations = new List<CraftingStation>();

    public string m_name = "";
    public Skills.SkillType m_craftingSkill;
    public bool m_upgrader;
    public float m_useDistance = 5f; // the player's reach (Player.m_maxInteractDistance)
    public GameObject m_haveFireObject;
    public GameObject m_inUseObject;
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    public bool InUseDistance(Humanoid human)
    {
        return Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
        s_allStations.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        s_allStations.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }

    public string GetHoverName() { return m_name; }

    /// <summary>The local player crafts here: it becomes their station and the crafting window opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        Player player = user as Player;
        // No fire or roof check is made here before the station opens, unlike the game.
        if (repeat || player == null || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance != null) InventoryGui.instance.Show(null);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>What an object drops: entries of items with amounts and a chance.</summary>
[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        /// <summary>
        /// Each entry holds only the item here, while the game's entries also carry a stack range
        /// and a weight.
        /// </summary>
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Makes each enabled effect's object at the place.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, bool attachToParent = false)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            // scale and variant are ignored here, while the game can scale an effect and filter it
            // by variant.
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (attachToParent && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
