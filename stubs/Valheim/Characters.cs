// Stand-in for the game: characters (Character, Humanoid, Player), hits (HitData), status
// effects (SEMan, StatusEffect, SE_Stats), skills and the creature AI and parts src/ reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        PlayerHit,
        Burning,
        Poisoned
    }

    /// <summary>
    /// This stub has only two modifiers. The game's enum also has immune, ignore, weak and graded
    /// resistant and weak values.
    /// </summary>
    public enum DamageModifier
    {
        Normal,
        Resistant
    }

    /// <summary>
    /// Only frost exists here. In the game this enum is a set of flags with one value for each
    /// damage type.
    /// </summary>
    public enum DamageType
    {
        Frost
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>How much of each damage type gets through.</summary>
    public struct DamageModifiers
    {
        public DamageModifier m_frost;

        /// <summary>
        /// Only a frost pair with a modifier other than Normal is kept, and the last such pair
        /// listed wins. The game's DamageModifiers also reads the pairs for every other type.
        /// </summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                if (pair.m_type == DamageType.Frost && pair.m_modifier != DamageModifier.Normal) m_frost = pair.m_modifier;
            }
        }

        public DamageModifier GetModifier(DamageType type) { return type == DamageType.Frost ? m_frost : DamageModifier.Normal; }
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_blockable;
    public float m_pushForce;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public int m_statusEffectHash;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public bool m_ignorePVP;
    public HitType m_hitType;

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }

    public bool HaveAttacker() { return !m_attacker.IsNone(); }

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.Modify(multiplier);
    }

    /// <summary>Resisted damage is halved; the strongest modifier met is given back.</summary>
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        // Only frost is checked here: a frost hit of 10 against Resistant becomes 5, and every
        // other type passes unchanged. In the game each damage type is scaled by its own modifier.
        if (m_damage.m_frost > 0f && modifiers.GetModifier(DamageType.Frost) == DamageModifier.Resistant)
        {
            m_damage.m_frost *= 0.5f;
            significantModifier = DamageModifier.Resistant;
        }
    }

    /// <summary>Armour takes off a share of the physical damage: the more damage, the less it helps.</summary>
    public void ApplyArmor(float ac)
    {
        // Only these four physical fields are summed and scaled here. The game's armour also
        // lowers elemental damage such as fire and frost.
        float physical = m_damage.m_damage + m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce;
        if (physical <= 0f || ac <= 0f) return;
        float left = ac < physical / 2f ? physical - ac : physical * physical / (4f * ac);
        float factor = left / physical;
        m_damage.m_damage *= factor;
        m_damage.m_blunt *= factor;
        m_damage.m_slash *= factor;
        m_damage.m_pierce *= factor;
    }
}

public class Character : MonoBehaviour, Hoverable
{
    public string m_group = "";
    public string m_bossEvent = "";
    public int m_bossOrder;
    public string m_dreamCinematic = "";
    public bool m_dontHideBossHud;
    public enum Faction
    {
        AnimalsVeg,
        ForestMonsters,
        Boss,
        MistlandsMonsters,
        Dverger
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public float m_health = 10f;
    public float m_walkSpeed = 1f;
    public HitData m_lastHit;
    public float m_swimDepth = 2f;
    public string m_defeatSetGlobalKey = "";
    public bool m_tamed;
    public bool m_isDead;
    public Rigidbody m_body;

    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();

    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    protected SEMan m_seman;

    private bool m_flying;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetupMaxHealth();
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    /// <summary>A frame: the owner's character whose health is gone dies.</summary>
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsOwner()) CheckDeath();
    }

    public static List<Character> GetAllCharacters() { return s_characters; }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
        {
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
        }
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public SEMan GetSEMan() { return m_seman; }

    public virtual bool IsPlayer() { return false; }

    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }

    public Vector3 GetTopPoint() { return transform.position + Vector3.up * 2f; }

    public bool IsFlying() { return m_flying; }

    public void Land() { m_flying = false; }

    /// <summary>Whether a roof is over the character (the game's interior zones; none here).</summary>
    public bool InInterior() { return transform.position.y > 4000f; }

    public bool IsTamed()
    {
        Tameable tame = GetComponent<Tameable>();
        return tame != null && tame.IsTamed();
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;
    }

    public void SetLevel(int level)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    /// <summary>A message on the screen of the player this is (nobody else sees one).</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverText() { return ""; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual string GetHoverName() { return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupMaxHealth()
    {
        SetMaxHealth(m_health);
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health) SetHealth(health);
    }

    public float GetMaxHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return m_health;
        return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
    }

    public float GetHealth()
    {
        if (m_nview == null || !m_nview.IsValid()) return GetMaxHealth();
        return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
    }

    public void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    public float GetHealthPercentage() { return GetHealth() / GetMaxHealth(); }

    public virtual bool IsDead()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_dead, false);
    }

    /// <summary>A hit from someone: handed to the owner's RPC_Damage (here, in this process).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || GetHealth() <= 0f || IsDead()) return;
        m_lastHit = hit;
        // The game's RPC_Damage applies the damage modifiers and body armour to the hit before it
        // reaches ApplyDamage. Here the hit's full total comes off health, with no damage text or
        // hit effects.
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        // Death follows from the character's own update (Update checks it each frame).
        SetHealth(GetHealth() - total);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (IsDead() || GetHealth() > 0f) return;
        OnDeath();
    }

    /// <summary>
    /// No ragdoll is made and m_defeatSetGlobalKey is never set here, though the game sets that key
    /// when such a creature dies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        m_deathEffects.Create(transform.position, transform.rotation);
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || m_nview == null || !m_nview.IsValid()) return;
        RPC_Heal(ZDOMan.GetSessionID(), hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Heal(long sender, float hp, bool showText)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHealth(float hp)
    {
        if (hp <= 0f) return;
        SetHealth(Mathf.Max(GetHealth() - hp, 0f));
        CheckDeath();
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];

    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public VisEquipment m_visEquipment;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    /// <summary>The owner's creature starts with its default items.</summary>
    protected virtual void Start()
    {
        // Only m_defaultItems are given. The game's creatures also draw from the random weapon,
        // armour and shield lists, m_randomSets and m_randomItems, which this stub never reads.
        if (IsPlayer() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (GameObject item in m_defaultItems)
            if (item != null) m_inventory.AddItem(item, 1);
    }

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }

    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem);
    }

    /// <summary>Takes the item in hand; a player holding a tool with a build table is building with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // Every item goes to the right hand here, so m_leftItem is never filled. The game picks
        // the slot by item type, with shields in the left hand and armour in its own slots.
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        m_rightItem = item;
        item.m_equipped = true;
        if (this is Player player) player.SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        if (this is Player player && player.m_buildPieces != null && player.m_buildPieces == item.m_shared.m_buildPieces) player.SetPlaceMode(null);
    }

    /// <summary>
    /// Uses an item: on the object looked at (an altar, a stand) if that takes it, else a consumable is eaten and
    /// anything else is equipped or put away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (!inventory.ContainsItem(item)) return;
        GameObject hover = this is Player self && !fromInventoryGui ? self.GetHoverObject() : null;
        Interactable interactable = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        if (interactable != null && interactable.UseItem(this, item)) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            if (this is Player player) player.ConsumeItem(inventory, item);
            return;
        }
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    public bool InAttack() { return m_currentAttack != null; }

    public bool IsBlocking() { return false; }

    /// <summary>Starts a swing with the weapon in hand (it lasts until the next frame): its trigger effect plays where it strikes, and it hits what is in front, or throws what the weapon throws.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null) return false;
        m_currentAttack = m_rightItem.m_shared.m_attack;
        m_currentAttackIsSecondary = secondaryAttack;
        m_rightItem.m_lastAttackTime = Time.time;
        m_rightItem.m_shared.m_triggerEffect.Create(transform.position, transform.rotation);
        if (m_currentAttack.m_attackProjectile != null) m_currentAttack.DoProjectileAttack(this, m_rightItem);
        else m_currentAttack.DoMeleeAttack(this, m_rightItem);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRagdollCreated(Ragdoll ragdoll)
    {
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        NoBuildZone
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    public GameObject m_placementGhost;
    public bool m_deathAnimation;
    public int m_interactMask;
    public float m_maxInteractDistance = 5f;
    public float m_maxPlaceDistance = 5f;

    private string m_guardianPower = "";
    private bool m_attached;
    public GameObject m_tombstone;
    public GameObject m_visual;
    public Skills m_skills;
    public PlacementStatus m_placementStatus;
    public PieceTable m_buildPieces;

    private long m_playerID;
    private string m_playerName = "";
    private bool m_pvp;
    private bool m_teleporting;
    private bool m_placeMode;
    private bool m_crouching;
    private string m_emote = "";
    private bool m_walk;
    private GameObject m_hovering;
    private float m_lastHoverInteractTime;
    private int m_placeRayMask;

    /// <summary>Values mods keep with the player's profile.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private bool m_sleeping;
    private bool m_inBed;

    /// <summary>On-screen messages given to this player, oldest first.</summary>
    public readonly List<string> m_messages = new List<string>();

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small", "character", "character_net", "terrain", "vehicle");
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() { return s_players; }

    public override bool IsPlayer() { return true; }

    public long GetPlayerID() { return m_playerID; }

    public string GetPlayerName() { return m_playerName; }

    /// <summary>Who this player is: the profile's id and name, as the game sets them on spawn.</summary>
    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    /// <summary>Writes what the profile keeps of the character: the mods' custom data and the inventory.</summary>
    public void Save(ZPackage pkg)
    {
        // The layout is this stub's own: a count, the key and value pairs, then the inventory,
        // which Load reads back in the same order. The game's Player.Save writes a versioned block
        // holding far more.
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_inventory.Save(pkg);
    }

    /// <summary>Reads what Save wrote; the items kept as equipped are equipped again.</summary>
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) EquipItem(item);
    }

    /// <summary>Shows a message on this player's screen (collected by MessageHud for the local one).</summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Message(type, msg, amount, icon, true);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool localize)
    {
        if (localize && Localization.instance != null) msg = Localization.instance.Localize(msg);
        m_messages.Add(msg);
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string GetHoverName() { return m_playerName; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_localPlayer = this;
    }

    /// <summary>
    /// A frame: the local player finds what they look at and, as the keys say, uses it (Use, with the alternative
    /// key held), uses a hotbar item, and builds; then the character's own frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        m_currentAttack = null;
        if (m_seman != null) m_seman.Update(Time.deltaTime);
        if (this == m_localPlayer)
        {
            UpdateHover();
            if (TakeInput())
            {
                bool alt = ZInput.GetButton("AltPlace");
                if (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse")) Interact(m_hovering, false, alt);
                else if (ZInput.GetButton("Use") || ZInput.GetButton("JoyUse")) Interact(m_hovering, true, alt);
                for (int i = 1; i <= 8; i++)
                    if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            }
            if (m_placeMode) UpdatePlacement();
            UpdateWeatherCold();
        }
        base.Update();
    }

    /// <summary>The weather's cold on the player: Freezing in a freezing weather, else Cold in a cold one (their night flags at night); gone in a mild one.</summary>
    private void UpdateWeatherCold()
    {
        // Only the weather is read here. In the game, warmth from a fire keeps Cold and Freezing
        // away, and shelter has a say as well.
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        bool night = EnvMan.IsNight();
        bool freezing = env != null && (env.m_isFreezing || night && env.m_isFreezingAtNight);
        bool cold = env != null && !freezing && (env.m_isCold || night && env.m_isColdAtNight);
        if (freezing) m_seman.AddStatusEffect(SEMan.s_statusEffectFreezing);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectFreezing, true);
        if (cold) m_seman.AddStatusEffect(SEMan.s_statusEffectCold);
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectCold, true);
    }

    private static bool TakeInput()
    {
        return !global::Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
    }

    /// <summary>What the crosshair is on: the nearest thing the camera's ray meets (not the player's own body), within reach for using it.</summary>
    private void UpdateHover()
    {
        m_hovering = null;
        m_hoveringCreature = null;
        if (GameCamera.instance == null) return;
        Transform cam = GameCamera.instance.transform;
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 50f, m_interactMask, QueryTriggerInteraction.UseGlobal);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<Player>() == this) continue;
            m_hoveringCreature = hit.collider.GetComponentInParent<Character>();
            if (Vector3.Distance(GetEyePoint(), hit.point) < m_maxInteractDistance) m_hovering = hit.collider.gameObject;
            break;
        }
    }

    /// <summary>Uses the item in the hotbar's slot (the inventory's first row).</summary>
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    /// <summary>Building: the ghost follows where the player looks, Attack places the chosen piece there, SecondaryAttack removes one.</summary>
    private void UpdatePlacement()
    {
        UpdatePlacementGhost(false);
        Piece piece = m_buildPieces.GetSelectedPiece();
        if (piece != null && TakeInput() && ZInput.GetButtonDown("Attack")) TryPlacePiece(piece);
        else if (TakeInput() && ZInput.GetButtonDown("SecondaryAttack")) RemovePiece();
    }

    /// <summary>The hammer's secondary attack: takes down the piece looked at, if it may be removed.</summary>
    private void RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !CheckCanRemovePiece(piece)) return;
        WearNTear wnt = piece.GetComponent<WearNTear>();
        if (wnt != null) wnt.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
    }

    /// <summary>The controls of a frame: the player walks the way it faces turned by movedir; while building, Attack places a piece instead of swinging.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_crouching = crouch;
        if (m_zanim != null) m_zanim.SetBool("crouching", crouch);
        if (movedir != Vector3.zero)
        {
            // The transform is moved at once by walk speed times deltaTime, so speed 1 over a 0.5
            // s frame moves 0.5 m. The game only stores the direction and moves the body in its
            // physics step.
            transform.position += transform.rotation * movedir * (m_walkSpeed * Time.deltaTime);
            if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
        }
        if (m_placeMode) return;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The player is moved at once, and m_teleporting never becomes true here. The game
        // teleports over later frames, after the target area has loaded.
        if (m_teleporting) return false;
        // Nothing simulates the fall after it, so the player lands at once on the ground or floor below.
        if (ZoneSystem.instance != null && Physics.Raycast(pos, Vector3.down, out RaycastHit below, 50f, ZoneSystem.instance.m_solidRayMask)) pos = below.point;
        transform.position = pos;
        transform.rotation = rot;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().SetPosition(pos);
            m_nview.GetZDO().SetRotation(rot);
        }
        return true;
    }

    public bool IsTeleporting() { return m_teleporting; }

    public bool IsDebugFlying() { return false; }

    /// <summary>Unseen by creatures (the ghost cheat).</summary>
    public bool InGhostMode() { return m_ghostMode; }

    private bool m_ghostMode;

    private Character m_hoveringCreature;
    // Ahead and down at the ground some 3.5 m off, within reach to build on, as a player stands at spawn.
    private Vector3 m_lookDir = new Vector3(0f, -0.5f, 1f).normalized;

    public Character GetHoverCreature() { return m_hoveringCreature; }

    /// <summary>What the player looks at (the game finds it by a ray from the camera).</summary>
    public void SetHover(GameObject hovering, Character creature)
    {
        m_hovering = hovering;
        m_hoveringCreature = creature;
    }

    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; }

    public Vector3 GetLookDir() { return m_lookDir; }

    /// <summary>Takes the piece table out (null leaves building).</summary>
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        m_placeMode = buildPieces != null;
        if (buildPieces != null) UpdateAvailablePiecesList();
        SetupPlacementGhost();
    }

    /// <summary>Chooses the piece to build from the table in hand (as the build menu does).</summary>
    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetSelected(piece);
        SetupPlacementGhost();
    }

    /// <summary>The ghost of the chosen piece, which marks where it would stand (none without one).</summary>
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        // The ghost is an empty object named after the piece, with no model or colliders. The game
        // instantiates the piece itself as the ghost.
        if (piece != null) m_placementGhost = new GameObject(piece.gameObject.name);
    }

    public void SetPlacementGhostValid(bool valid)
    {
        if (!valid && m_placementStatus == PlacementStatus.Valid) m_placementStatus = PlacementStatus.Invalid;
    }

    /// <summary>The resistances of the gear worn (the items' damage modifiers).</summary>
    public HitData.DamageModifiers GetDamageModifiers(Skills.SkillType? skill = null)
    {
        HitData.DamageModifiers mods = new HitData.DamageModifiers();
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) mods.Apply(item.m_shared.m_damageModifiers);
        return mods;
    }

    /// <summary>The armour of the gear worn.</summary>
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems()) armor += item.GetArmor(item.m_quality, 0f);
        return armor;
    }

    /// <summary>The death animation: a moment, then the death itself.</summary>
    public System.Collections.IEnumerator OnPreDeathAnim()
    {
        yield return null;
        OnDeath();
    }

    public bool NoCostCheat() { return m_noPlacementCost; }

    private bool m_noPlacementCost;

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }

    private CraftingStation m_currentStation;

    /// <summary>Rebuilds the build menu from the hammer's piece table.</summary>
    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null) m_buildPieces.UpdateAvailable(new HashSet<string>(), this, false, m_noPlacementCost);
    }

    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "");
    }

    public bool InPlaceMode() { return m_placeMode; }

    public bool IsCrouching() { return m_crouching; }

    public bool InBed() { return m_inBed; }

    public bool IsSleeping() { return m_sleeping; }

    /// <summary>Under a roof: a piece above the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InShelter() { return UnderRoof(transform.position); }

    /// <summary>Whether a piece stands above the point (a ray straight up meets one, the one the point is in aside).</summary>
    internal static bool UnderRoof(Vector3 point)
    {
        return Physics.Raycast(point + Vector3.up * 0.5f, Vector3.up, out RaycastHit _, 50f, LayerMask.GetMask("piece"));
    }

    /// <summary>Lies down on the bed (the player lies where it stands).</summary>
    public void AttachStart(Transform attachPoint, bool isBed)
    {
        transform.position = attachPoint.position;
        m_attached = true;
        m_inBed = isBed;
    }

    /// <summary>Falls asleep, or wakes: a sleeper wakes Rested and gets up.</summary>
    public void SetSleeping(bool sleep)
    {
        if (m_sleeping && !sleep)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
            m_attached = m_inBed = false;
        }
        m_sleeping = sleep;
    }

    /// <summary>The recipes this player may craft where they stand: enabled ones of no station or of the current one (every one at an upgrader, for its upgrades).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        if (ObjectDB.instance == null) return;
        // Known recipes and the station's level are not checked here, though the game requires
        // both.
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null
                && (recipe.m_craftingStation == null || m_currentStation != null && (m_currentStation.m_upgrader || recipe.m_craftingStation.m_name == m_currentStation.m_name))) available.Add(recipe);
    }

    public bool InEmote() { return m_emote.Length > 0; }

    public void StartEmote(string emote, bool oneshot = true) { m_emote = emote; }

    public void StopEmote() { m_emote = ""; }

    public void SetWalk(bool walk) { m_walk = walk; }

    public bool GetWalk() { return m_walk; }

    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.7f; }

    public string GetGuardianPowerName() { return m_guardianPower; }

    public void SetGuardianPower(string name) { m_guardianPower = name ?? ""; }

    /// <summary>Sitting in a chair, on a ship or a cart.</summary>
    public bool IsAttached() { return m_attached; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsPVPEnabled() { return m_pvp; }

    public GameObject GetHoverObject() { return m_hovering; }

    /// <summary>Uses the object: a held key repeats it at most five times a second; not in the middle of a swing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel)) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }

    /// <summary>Whether the player carries what the recipe takes at that quality (every resource, for the amount).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (recipe == null) return false;
        if (discover) return true;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req.m_resItem == null) continue;
            if (m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    /// <summary>Places the piece where the ghost stands: a new copy of it, with this player as creator,
    /// paid with its requirements from the inventory unless the no-cost cheat is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (m_placementGhost != null && m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        Piece.Requirement[] cost = m_noPlacementCost ? new Piece.Requirement[0] : piece.m_resources.Where(req => req.m_resItem != null).ToArray();
        if (cost.Any(req => m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.m_amount))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        foreach (Piece.Requirement req in cost) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
        Vector3 pos = m_placementGhost != null ? m_placementGhost.transform.position : transform.position + transform.forward * 2f;
        Quaternion rot = m_placementGhost != null ? m_placementGhost.transform.rotation : transform.rotation;
        GameObject placed = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        Piece placedPiece = placed.GetComponent<Piece>();
        if (placedPiece != null) placedPiece.SetCreator(GetPlayerID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCanRemovePiece(Piece piece)
    {
        return piece != null && piece.CanBeRemoved();
    }

    /// <summary>The ghost stands where the camera's ray meets solid ground or a piece, within reach of the eyes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null) return;
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
        // The ghost takes only the hit point: its rotation stays as it was, with no snapping.
        // Ward, support and overlap checks, which the game makes, are not done here.
        if (cam != null && Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, m_placeRayMask) && Vector3.Distance(GetEyePoint(), hit.point) < m_maxPlaceDistance)
        {
            m_placementGhost.transform.position = hit.point;
            m_placementStatus = PlacementStatus.Valid;
        }
        else m_placementStatus = PlacementStatus.Invalid;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        // Skills are not lowered here, because Skills.OnDeath is never called, and no death
        // effects play. The game's player death does both.
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        CreateTombStone();
    }

    /// <summary>Leaves a tombstone holding the player's items where the player died.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        UnequipAllItems();
        GameObject go = UnityEngine.Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>();
        if (container != null) container.GetInventory().MoveAll(m_inventory);
        TombStone tomb = go.GetComponent<TombStone>();
        if (tomb != null) tomb.Setup(m_playerName, m_playerID);
    }

    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();

    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public Character m_character;
    private readonly ZNetView m_nview;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = 0)
    {
        return Internal_AddStatusEffect(nameHash, resetTime, itemLevel, skillLevel, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private StatusEffect Internal_AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, short level)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (template == null) return null;
        return AddStatusEffect(template, false, itemLevel, skillLevel, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short level = 0)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.ResetTime();
            return existing;
        }
        StatusEffect clone = statusEffect.Clone();
        m_statusEffects.Add(clone);
        clone.Setup(m_character);
        return clone;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        // quiet is ignored, and the effect is simply dropped from the list. The game calls the
        // effect's own stop routine as it removes it.
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        m_statusEffects.Remove(se);
        return true;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        return se != null && RemoveStatusEffect(se.NameHash(), quiet);
    }

    public bool HaveStatusEffect(int nameHash) { return GetStatusEffect(nameHash) != null; }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash) return se;
        }
        return null;
    }

    /// <summary>Runs every effect for a frame and drops those whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public string m_startMessage = "";
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public Sprite m_icon;
    public float m_ttl;

    public Character m_character;
    protected float m_time;

    public int NameHash() { return name.GetStableHashCode(); }

    public StatusEffect Clone()
    {
        StatusEffect clone = (StatusEffect)MemberwiseClone();
        return clone;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time > m_ttl;
    }

    public float GetRemaningTime() { return m_ttl - m_time; }

    public virtual string GetTooltipString() { return m_tooltip; }

    public virtual string GetIconText() { return ""; }

    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }

    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }

    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthOverTime;
    public float m_healthOverTimeTickHP;
    public float m_healthPerTick;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_damageModifier = 1f;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_addArmor;
    public float m_armorMultiplier;
    public float m_speedModifier;
    public float m_addMaxCarryWeight;
    public Vector3 m_jumpModifier;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2;
    public float m_skillLevelModifier2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_healthUpFront > 0f) character.Heal(m_healthUpFront);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        // m_healthOverTimeTickHP is used as set, once per whole second of m_time: with a tick of
        // 2, m_time going from 0.9 to 1.1 heals 2. The game's Setup derives the tick from
        // m_healthOverTime and its own interval; nothing does that here, so m_healthOverTime alone
        // heals nothing.
        int before = (int)m_time;
        base.UpdateStatusEffect(dt);
        // A heal over time comes once a second.
        if ((int)m_time > before && m_healthOverTimeTickHP > 0f && m_character != null) m_character.Heal(m_healthOverTimeTickHP);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ResetTime()
    {
        base.ResetTime();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyHealthRegen(ref float regenMultiplier)
    {
        regenMultiplier *= m_healthRegenMultiplier;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Axes,
        Bows,
        Crafting,
        Pickaxes
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) { return m_levels.TryGetValue(skill, out float level) ? level : 0f; }

    /// <summary>Practice raises the skill a little, up to 100.</summary>
    /// <summary>Dying costs a part of every skill.</summary>
    public void OnDeath()
    {
        foreach (SkillType skill in new List<SkillType>(m_levels.Keys)) m_levels[skill] *= 0.95f;
    }

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        // Each call adds a fixed 0.1 times factor, capped at 100, so raising 99.95 with factor 1
        // gives 100. The game gathers practice toward each next whole level and needs more at
        // higher levels.
        if (skill == SkillType.None) return;
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + 0.1f * factor);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 9999f;
    public bool m_aggravatable;
    public bool m_passiveAggresive;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_fleeInLava = true;
    public bool m_avoidFire;
    public bool m_afraidOfFire;

    public ZNetView m_nview;
    public Character m_character;

    private bool m_alerted;
    private Vector3 m_patrolPoint;
    private bool m_patrol;
    private Vector3 m_lookAt;
    private bool m_despawnInDay;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>A frame of thinking: with no target and no leader the base walks to its patrol point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt)
    {
        if (m_patrol && GetTargetCreature() == null && GetFollowTarget() == null) MoveTo(dt, m_patrolPoint, 1f, false);
        return true;
    }

    /// <summary>Enemies: different factions, or a player against a non-player that is no Dverger (those leave players be).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        // This covers only these cases. The game's rule also weighs tamed creatures, a Players
        // faction and more factions than this enum has.
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a is Player pa && b is Player pb && pa.IsPVPEnabled() && pb.IsPVPEnabled();
        if (a.IsPlayer() != b.IsPlayer()) return (a.IsPlayer() ? b : a).m_faction != Character.Faction.Dverger;
        return a.m_faction != b.m_faction;
    }

    public bool IsAlerted() { return m_alerted; }

    public void Alert() { SetAlerted(true); }

    public void SetAlerted(bool alert) { m_alerted = alert; }

    public void SetPatrolPoint()
    {
        SetPatrolPoint(transform.position);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
            m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        }
    }

    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }

    public bool DespawnInDay() { return m_despawnInDay; }

    /// <summary>Steps towards the point at walking speed, facing it; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        // The creature steps in a straight line on the ground plane, with y unchanged and
        // obstacles ignored. At speed 1 and a 0.02 s fixed step it moves 0.02 m. The game's MoveTo
        // follows a path from its pathfinder.
        Vector3 to = point - transform.position;
        to.y = 0f;
        if (to.magnitude <= dist) return true;
        float speed = m_character != null ? m_character.m_walkSpeed : 1f;
        transform.rotation = Quaternion.LookRotation(to);
        transform.position += to.normalized * Mathf.Min(speed * dt, to.magnitude);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
        return false;
    }

    /// <summary>
    /// This does nothing here, since MoveTo moves the transform directly and no motion carries over
    /// between calls. The game clears the movement it has set on the character.
    /// </summary>
    public void StopMoving()
    {
    }

    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        return MoveTo(dt, transform.position + away.normalized * 10f, 0f, true);
    }

    public void LookAt(Vector3 point) { m_lookAt = point; }

    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted = false)
    {
        // minAngle and inverted are ignored. The point only has to lie within 0.01 of the last
        // LookAt point, whereas the game compares the creature's facing with minAngle.
        return Vector3.Distance(m_lookAt, point) < 0.01f;
    }

    public bool CanSeeTarget(Character target)
    {
        // Only distance counts here. The game also needs the target inside the view angle and not
        // blocked along a ray.
        return target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;
    }

    /// <summary>The nearest enemy within view range.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (!IsEnemy(m_character, c) || c.IsDead() || (c is Player player && player.InGhostMode())) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < m_viewRange && d < bestDistance)
            {
                best = c;
                bestDistance = d;
            }
        }
        return best;
    }

    public virtual Character GetTargetCreature() { return null; }

    public virtual GameObject GetFollowTarget() { return null; }

    public virtual void SetFollowTarget(GameObject go) { }
}

public class MonsterAI : BaseAI
{
    public float m_maxChaseDistance;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public bool m_sleeping;

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    private GameObject m_follow;

    /// <summary>
    /// A frame: the base's first (false stops the frame); then follow the leader, else go for the nearest enemy
    /// and, once within the reach of a weapon it carries, face it and strike (again after the weapon's interval).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        if (m_follow != null)
        {
            MoveTo(dt, m_follow.transform.position, 3f, false);
            return true;
        }
        if (m_targetCreature == null || m_targetCreature.IsDead()) m_targetCreature = FindEnemy();
        if (m_targetCreature == null) return true;
        SetAlerted(true);
        Vector3 to = m_targetCreature.transform.position - transform.position;
        to.y = 0f;
        Humanoid self = m_character as Humanoid;
        ItemDrop.ItemData weapon = self != null ? SelectWeapon(self, to.magnitude) : null;
        if (!MoveTo(dt, m_targetCreature.transform.position, weapon != null ? Reach(weapon) : 1.5f, true) || weapon == null) return true;
        if (Time.time - weapon.m_lastAttackTime < weapon.m_shared.m_aiAttackInterval) return true;
        if (to.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(to);
        if (self.GetCurrentWeapon() != weapon) self.EquipItem(weapon);
        self.StartAttack(m_targetCreature, false);
        return true;
    }

    /// <summary>The first weapon it carries that is not held back (a last attack time ahead) and that the target is not nearer than the least range of.</summary>
    private static ItemDrop.ItemData SelectWeapon(Humanoid self, float distance)
    {
        foreach (ItemDrop.ItemData item in self.GetInventory().GetAllItems())
        {
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            if ((type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                && item.m_lastAttackTime <= Time.time && distance >= item.m_shared.m_aiAttackRangeMin) return item;
        }
        return null;
    }

    /// <summary>How near it goes to strike: the weapon's AI range, no farther than a swing reaches.</summary>
    private static float Reach(ItemDrop.ItemData weapon)
    {
        Attack attack = weapon.m_shared.m_attack;
        return attack.m_attackProjectile != null ? weapon.m_shared.m_aiAttackRange : Mathf.Min(weapon.m_shared.m_aiAttackRange, attack.m_attackRange);
    }

    public override Character GetTargetCreature() { return m_targetCreature; }

    public override GameObject GetFollowTarget() { return m_follow; }

    public override void SetFollowTarget(GameObject go) { m_follow = go; }
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public ItemDrop m_saddleItem;

    public Sadle m_saddle;

    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool IsTamed()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || IsTamed()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        Character character = GetComponent<Character>();
        if (character != null) character.m_tamed = true;
    }
}

public class Ragdoll : MonoBehaviour
{
    public EffectList m_removeEffect = new EffectList();
}

/// <summary>What a creature drops when it dies.</summary>
public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    private static readonly System.Random s_random = new System.Random();

    public List<Drop> m_drops = new List<Drop>();

    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>The creature died: its drops fall where it lay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        Vector3 at = m_character != null ? m_character.GetCenterPoint() : transform.position;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++) UnityEngine.Object.Instantiate(drop.Key, at, Quaternion.identity);
        }
    }

    /// <summary>Each drop that passes its chance, with an amount in its range (times the level if it says so).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? m_character.GetLevel() : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || s_random.NextDouble() > drop.m_chance) continue;
            int amount = s_random.Next(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }
}

/// <summary>What a character looks like: model, hair, beard, colours and the items shown.</summary>
public class VisEquipment : MonoBehaviour
{
    public SkinnedMeshRenderer m_bodyModel;
    public Player m_playerComponent;
    public bool m_isPlayer;
    public Transform m_helmet;
    public int m_currentModelIndex;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Set(string key, int value)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(key, value);
    }

    private void Set(string key, Vector3 value)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(key, value);
    }

    public void SetModel(int index)
    {
        m_currentModelIndex = index;
        Set("ModelIndex", index);
    }

    public void SetHairItem(int hash) { Set("HairItem", hash); }

    public void SetBeardItem(int hash) { Set("BeardItem", hash); }

    public void SetHairColor(Vector3 color) { Set("HairColor", color); }

    public void SetSkinColor(Vector3 color) { Set("SkinColor", color); }

    public void SetRightItem(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_rightItem, name.GetStableHashCode());
    }

    public void SetLeftItem(string name)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_leftItem, name.GetStableHashCode());
    }
}

/// <summary>A character's animation values, kept by name hash (nothing is animated here); the owner's bools go on its ZDO under the hash plus a salt.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) { return name.GetStableHashCode(); }

    public void SetBool(string name, bool value) { SetBool(GetHash(name), value); }

    public void SetBool(int hash, bool value)
    {
        m_bools[hash] = value;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(438569 + hash, value);
    }

    /// <summary>The triggers set, by name, in order (a one-off animation each).</summary>
    public readonly List<string> m_triggers = new List<string>();

    public void SetTrigger(string name) { m_triggers.Add(name); }

    public bool GetBool(int hash) { return m_bools.TryGetValue(hash, out bool v) && v; }
}

/// <summary>Turns the local player's input into the player's controls: the movement buttons, Crouch and the attacks (each frame, so a key pressed counts once).</summary>
public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void Update()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        Vector3 move = new Vector3(Axis("Right", "Left"), 0f, Axis("Forward", "Backward"));
        // Block, jump, run, autorun and dodge are always false here, and no look input is read.
        // The game's controller reads these from input.
        m_character.SetControls(move.normalized, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            false, false, false, ZInput.GetButton("Crouch"), false, false);
    }

    private static float Axis(string plus, string minus)
    {
        return (ZInput.GetButton(plus) ? 1f : 0f) - (ZInput.GetButton(minus) ? 1f : 0f);
    }
}

/// <summary>Lets a character speak in the chat.</summary>
public class Talker : MonoBehaviour
{
    public enum Type
    {
        Normal
    }
}

/// <summary>A creature's lines said to players nearby.</summary>
public class NpcTalk : MonoBehaviour
{
}

/// <summary>Tame creatures breeding.</summary>
public class Procreation : MonoBehaviour
{
}

/// <summary>A young creature growing into its adult prefab.</summary>
public class Growup : MonoBehaviour
{
}

/// <summary>The saddle a creature wears.</summary>
public class Sadle : MonoBehaviour
{
}

/// <summary>Keeps an object's transform in step with its ZDO.</summary>
public class ZSyncTransform : MonoBehaviour
{
}

/// <summary>Keeps an object afloat on water.</summary>
public class Floating : MonoBehaviour
{
}
