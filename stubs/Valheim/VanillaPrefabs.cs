// Stand-in for the game's vanilla prefabs: a plain placeholder for each vanilla name that the plug-in and
// its shipped layouts use, with the components its cloning code expects of that kind (pieces, creatures and
// traders with a collider the player's rays meet), held under one inactive holder (so the placeholders
// sleep while their instances come out active). The
// scene (ZNetScene.Awake), the object database (ObjectDB.Awake), the location list (ZoneSystem.Awake) and
// the weathers (EnvMan.Awake) take them from the table below, so they exist before the world start's events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class VanillaPrefabs
{
    // "kind: names"; an item kind is the game's item type (its stack size follows the type; a weapon hits for one
    // plain damage), or Ore (ores and metals: no portal carries them), Egg (an ore that lies in the world), Food (a
    // consumable that fills for one plain food value), Tool or Pickaxe. "name>part" names the prefab a kind leads to: an
    // item's thrown projectile (each throw uses one up, so it stacks), a weapon's trigger effect (an Effect: a blank
    // placeholder its attack makes), a tool's pieces (a brush by default), a pickaxe's dig, a plant's grown pickable, a
    // vegvisir's location, an altar's boss, a creature's or boss's attacks (its default items; by default one weapon of its
    // own, "<name>_attack"; an Animal carries none); a location's "interior" is a dungeon high above it, entered through a
    // gateway pair, another part the weather inside it; an environment's "freezing" makes it freezing weather.
    private static readonly string[] Table =
    {
        "Misc: Wood Stone Flint Resin Honey Bloodbag BlackCore Thistle BoneFragments AncientSeed SharpeningStone Obsidian LeatherScraps FineWood DeerHide Chain YggdrasilWood GiantBloodSack Eitr Carapace BlackMarble GoblinTotem OnionSeeds Lantern KnifeFlint Coins AmberPearl SurtlingCore TrophySGolem TrophySerpent Crystal RoundLog DeerMeat Needle LoxMeat Grausten CharredBone NeckTail BjornHide LinenThread LoxPelt Gold MooseHide Leatherstraps MooseSinew Frostwood HardAntler Wishbone YagluthDrop QueenDrop FaderDrop FrozenKingDrop CrownJewel Upgrader0Armor Upgrader3Weapon Upgrader4Armor Upgrader7Armor Upgrader7Weapon Dandelion Upgrader1Armor Upgrader1Weapon Upgrader2Armor Upgrader3Armor Upgrader5Armor Upgrader5Weapon Upgrader6Armor WolfPelt WolfFang TrophyWolf TrollHide ScaleHide Root Feathers ElderBark DragonTear AskHide Bell DvergrKey",
        "Ore: Silver Bronze Copper Iron FlametalNew CopperOre",
        "Egg: DragonEgg",
        "Ammo: BoltBone ArrowSilver",
        "Helmet: HelmetLeather HelmetIron HelmetPadded HelmetFlametal HelmetDNHeavy HelmetTrollLeather HelmetRoot HelmetFenring HelmetDrake HelmetMage HelmetCarapace",
        "Chest: ArmorIronChest ArmorPaddedCuirass ArmorDeepNorthHeavyChest ArmorLeatherChest ArmorTrollLeatherChest ArmorRootChest ArmorWolfChest ArmorFenringChest ArmorMageChest ArmorCarapaceChest ArmorFlametalChest",
        "Legs: ArmorIronLegs ArmorPaddedGreaves ArmorDeepNorthHeavylegs ArmorLeatherLegs ArmorTrollLeatherLegs ArmorRootLegs ArmorWolfLegs ArmorFenringLegs ArmorMageLegs ArmorCarapaceLegs ArmorFlametalLegs",
        "Consumable: MeadTasty MeadStaminaMinor MeadPoisonResist MeadHealthMinor MeadFrostResist Onion",
        "Misc: FishRaw RawMeat WolfMeat BugMeat Carrot Turnip Barley BarleyFlour Flax CarrotSeeds TurnipSeeds Coal GreydwarfEye Tar Ooze Guck Entrails WitheredBone FreezeGland Sap Softtissue Mandible Upgrader6Weapon",
        "Ore: TinOre IronScrap IronOre SilverOre Tin BlackMetal BlackMetalScrap",
        "Ammo: ArrowFlint ArrowBronze ArrowNeedle ArrowIron ArrowObsidian ArrowCarapace",
        "Consumable: MeadHealthMedium MeadStaminaMedium MeadEitrMinor",
        "Food: Raspberry Blueberries Cloudberry Mushroom MushroomYellow MushroomJotunPuffs MushroomMagecap RoyalJelly CookedMeat CookedDeerMeat CookedWolfMeat CookedLoxMeat FishCooked Bread QueensJam"
            + " CarrotSoup TurnipStew SerpentStew OnionSoup Sausages LoxPie FishWraps WolfMeatSkewer MeatPlatter",
        "OneHandedWeapon: BombOoze>oozebomb_projectile",
        "Shoulder: CapeLox CapeDeepNorth CapeWolf CapeDeerHide CapeTrollHide CapeFeather CapeAsh",
        "TwoHandedWeapon: CrossbowArbalest KnifeCopper KnifeSkollAndHati SwordMistwalker THSwordKrom StaffFireball Torch SwordSilver AtgeirHimminAfl FistFenrirClaw FistGold BowFineWood BowDraugrFang SpearWolfFang MaceNeedle MaceGold MaceSilver KnifeSilver BattleaxeCrystal Eikthyr_stomp>fx_eikthyr_stomp Eikthyr_charge>fx_eikthyr_forwardshockwave",
        "Tool: Hammer>portal_wood>bed Cultivator>cultivate_v2>replant_v2 Hoe>mud_road_v2>raise_v2>path_v2>paved_road_v2",
        "Pickaxe: PickaxeIron>terrainDig",
        "Portal: portal_wood",
        "Vegvisir: Vegvisir>Eikthyrnir",
        "BossStone: BossStone_Eikthyr",
        "Altar: offeraltar_eikthyr>Eikthyr",
        "Piece: blackmarble_2x2x1 blackmarble_2x1x1 blackmarble_floor darkwood_beam woodwall wood_core_stack stone_floor_2x2 stone_stair stone_wall_1x1 stone_wall_2x1 stone_wall_4x2 piece_bench01 piece_chair piece_table piece_grausten_stonestair"
            + " Piece_grausten_floor_4x4 Piece_grausten_pillarbase_medium Piece_grausten_pillarbase_tapered Piece_grausten_pillarbase_tapered_inverted Piece_grausten_wall_1x2 Piece_grausten_wall_2x2 Piece_grausten_wall_4x2 Piece_grausten_window_4x2"
            + " Ashlands_Fortress_Wall_Pillar Ashlands_Fortress_Wall_PillarTop Ashlands_Fortress_Wall_PillarTopStone Ashlands_Fortress_Wall_Pillar_base Ashlands_Fortress_Wall_Spikes Ashlands_Wall_2x2 Ashlands_Wall_2x2_cornerR Ashlands_Wall_2x2_cornerR_top Ashlands_Wall_2x2_edge Ashlands_Wall_2x2_edge2 Ashlands_Wall_2x2_top"
            + " Morkhalla_Wall Morkhalla_Wall_20 Morkhalla_Wall_20_broken3_2 Morkhalla_Wall_20_broken5 Morkhalla_Wall_20_stair Morkhalla_Wall_20_wGate Morkhalla_StonePillar WallSnow1 WallSnow2 WallSnow3 WallSnow4 Ice_floor giant_brain giant_ribs giant_skull giant_sword1 fader_bellholder stone_pile piece_xmascrown Karve",
        "Roof: darkwood_roof_45 wood_roof_45",
        "Door: wood_door wood_gate dungeon_sunkencrypt_irongate Ashlands_Fortress_Gate Ashlands_Fortress_Gate_Door Morkhalla_jotun_gate",
        "Bed: bed",
        "Container: piece_chest_wood TreasureChest_blackforest TreasureChest_charredfortress TreasureChest_dvergrtown TreasureChest_heath TreasureChest_meadows TreasureChest_morkhalla TreasureChest_mountaincave TreasureChest_mountains TreasureChest_swamp",
        "TombStone: Player_tombstone",
        "CraftingStation: piece_workbench forge UpgradeStation",
        "StationExtension: forge_ext1 forge_ext2 forge_ext3 forge_ext4 forge_ext5 forge_ext6 piece_workbench_ext1 piece_workbench_ext2 piece_workbench_ext3 piece_workbench_ext4",
        "Fireplace: fire_pit MountainKit_brazier piece_brazierfloor01 piece_groundtorch_blue piece_groundtorch_wood piece_dvergr_lantern_pole",
        "Sign: sign",
        "Plant: sapling_onion>Pickable_Onion",
        "Destructible: mudpile rock4_forest ice_rock1 caverock_ice_pillar_wall caverock_ice_stalagmite",
        "SpawnArea: Spawner_DraugrPile BonePileSpawner",
        "CreatureSpawner: Spawner_Draugr Spawner_JotunWarrior Spawner_Skeleton Spawner_Ulv",
        "TreeBase: Beech1 Pinetree_01",
        "Animal: Hen Lox_Calf Deer",
        "Creature: Boar Serpent JotunWarrior Charred_Melee StoneGolem Fenring DvergerMage DvergerMageFire DvergerMageIce Draugr_Elite GoblinShaman SeekerBrute TrollFrost"
            + " Skeleton Draugr Ulv Wolf Bat Volture Ghost Wraith Abomination Asksvin Blob Leech Neck Surtling Tick Charred_Archer Charred_Twitcher Fenring_Cultist Seeker SeekerBrood Gjall Deathsquito",
        "Boss: Eikthyr>Eikthyr_stomp>Eikthyr_charge gd_king Bonemass Dragon GoblinKing SeekerQueen Fader Skeleton_Hildir Fenring_Cultist_Hildir",
        "Effect: fx_eikthyr_forwardshockwave fx_eikthyr_stomp fx_redlightning_launch fx_Lightning_red",
        "Player: Player",
        "Trader: Haldor Hildir",
        "Environment: Clear Caves InfectedMine",
        "StatusEffect: Rested CorpseRun",
        "Location: Eikthyrnir GDKing Bonemass Dragonqueen GoblinKing FaderLocation Hildir_crypt Hildir_cave Mistlands_DvergrBossEntrance1 Mistlands_DvergrTownEntrance1 MorkBorg>interior Mistlands_Giant1 CharredFortress Crypt AncientUpgradeStation"
            + " Mistlands_Lighthouse1_new Mistlands_GuardTower1_new Mistlands_GuardTower2_new Mistlands_Excavation1 Mistlands_Excavation2 Mistlands_Excavation3",
        "Location: MountainCave02>FrostCave",
        "Environment: FrostCave>freezing",
        "StatusEffect: Cold Freezing",
    };

    private const float WeaponDamage = 6f;
    private const float FoodValue = 20f;

    private static readonly Dictionary<string, GameObject> s_made = new Dictionary<string, GameObject>();
    private static readonly Dictionary<string, StatusEffect> s_effects = new Dictionary<string, StatusEffect>();
    private static Sprite s_icon;
    private static GameObject s_holder;

    /// <summary>Puts every placeholder but the locations (with the parts they lead to) into the scene's prefab list.</summary>
    internal static void AddTo(ZNetScene scene)
    {
        foreach (KeyValuePair<string, string> entry in Entries())
            if (entry.Value != "Location" && entry.Value != "Environment" && entry.Value != "StatusEffect") Get(entry.Key, entry.Value);
        foreach (KeyValuePair<string, GameObject> made in s_made)
            if (!made.Key.StartsWith("Location/", StringComparison.Ordinal) && made.Value != null) scene.m_prefabs.Add(made.Value);
    }

    /// <summary>Puts the item placeholders and the status effects (eight minutes long; the weather's Cold and Freezing last while it holds) into the object database.</summary>
    internal static void AddTo(ObjectDB db)
    {
        foreach (KeyValuePair<string, string> entry in Entries())
        {
            if (IsItem(entry.Value)) db.m_items.Add(Get(entry.Key, entry.Value));
            if (entry.Value == "StatusEffect") db.m_StatusEffects.Add(Effect(entry.Key));
        }
    }

    private static StatusEffect Effect(string name)
    {
        if (s_effects.TryGetValue(name, out StatusEffect se) && se != null) return se;
        se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = name;
        se.m_name = "$se_" + name.ToLowerInvariant() + "_name";
        se.m_ttl = name == "Cold" || name == "Freezing" ? 0f : 480f;
        return s_effects[name] = se;
    }

    /// <summary>Puts the locations, each with a placeholder prefab, into the location list.</summary>
    internal static void AddTo(ZoneSystem zones)
    {
        foreach (KeyValuePair<string, string> entry in Entries())
        {
            if (entry.Value != "Location") continue;
            zones.m_locations.Add(new ZoneSystem.ZoneLocation
            {
                m_prefabName = entry.Key.Split('>')[0],
                m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(Get(entry.Key, entry.Value)),
                m_quantity = 1,
            });
        }
    }

    /// <summary>An item kind is an item type, a tool (an item holding its piece table), a pickaxe, an ore, an egg or a food.</summary>
    private static bool IsItem(string kind)
    {
        return kind == "Tool" || kind == "Ore" || kind == "Egg" || kind == "Food" || kind == "Pickaxe" || Enum.TryParse(kind, out ItemDrop.ItemData.ItemType _);
    }

    /// <summary>Puts the named weathers into the environment list.</summary>
    internal static void AddTo(EnvMan env)
    {
        foreach (KeyValuePair<string, string> entry in Entries())
            if (entry.Value == "Environment") env.m_environments.Add(new EnvSetup { m_name = entry.Key.Split('>')[0], m_isFreezing = entry.Key.EndsWith(">freezing", StringComparison.Ordinal) });
    }

    private static IEnumerable<KeyValuePair<string, string>> Entries()
    {
        foreach (string row in Table)
        {
            int colon = row.IndexOf(':');
            string kind = row.Substring(0, colon);
            foreach (string entry in row.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                yield return new KeyValuePair<string, string>(entry, kind);
        }
    }

    private static GameObject Get(string entry, string kind)
    {
        string[] parts = entry.Split('>');
        string name = parts[0];
        string key = kind + "/" + name;
        if (s_made.TryGetValue(key, out GameObject made) && made != null) return made;
        if (s_holder == null)
        {
            s_holder = new GameObject("VanillaPrefabs");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_holder.transform, false);
        if (IsItem(kind))
        {
            Enum.TryParse(kind == "Pickaxe" ? "TwoHandedWeapon" : kind == "Ore" || kind == "Egg" ? "Misc" : kind == "Food" ? "Consumable" : kind, out ItemDrop.ItemData.ItemType type);
            if (s_icon == null) s_icon = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
            go.AddComponent<ZNetView>();
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            bool thrown = parts.Length > 1 && KindOf(parts[1]) != "Effect";
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = type == ItemDrop.ItemData.ItemType.Ammo ? 100 : type == ItemDrop.ItemData.ItemType.Misc ? 50 : type == ItemDrop.ItemData.ItemType.Consumable || thrown ? 10 : 1;
            shared.m_icons = new[] { s_icon };
            shared.m_teleportable = kind != "Ore" && kind != "Egg";
            if (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon) shared.m_damages.m_damage = WeaponDamage;
            if (kind == "Food") shared.m_food = shared.m_foodStamina = FoodValue;
            if (kind == "Egg") go.AddComponent<BoxCollider>().center = new Vector3(0f, 0.5f, 0f);
            if (kind == "Pickaxe")
            {
                shared.m_skillType = Skills.SkillType.Pickaxes;
                shared.m_spawnOnHitTerrain = Get(parts[1], "Brush");
            }
            else if (kind == "Tool")
            {
                shared.m_buildPieces = ScriptableObject.CreateInstance<PieceTable>();
                shared.m_buildPieces.name = "_" + name + "PieceTable";
                for (int i = 1; i < parts.Length; i++) shared.m_buildPieces.m_pieces.Add(Get(parts[i], KindOf(parts[i]) ?? "Brush"));
            }
            else if (thrown)
            {
                shared.m_attack.m_attackProjectile = Get(parts[1], "Projectile");
                shared.m_attack.m_consumeItem = true;
            }
            else if (parts.Length > 1) shared.m_triggerEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Get(parts[1], "Effect") } };
        }
        else if (kind == "Location")
        {
            Location location = go.AddComponent<Location>();
            if (parts.Length > 1 && parts[1] == "interior") AddInterior(location);
            else if (parts.Length > 1) location.m_interiorEnvironment = parts[1];
            if (name == "MorkBorg") AddFort(location);
        }
        else if (kind == "Smoke") go.AddComponent<Smoke>();
        else
        {
            go.AddComponent<ZNetView>();
            switch (kind)
            {
                case "Animal":
                case "Creature":
                case "Boss":
                    go.layer = LayerMask.NameToLayer("character");
                    go.AddComponent<CapsuleCollider>().center = Vector3.up;
                    Humanoid humanoid = go.AddComponent<Humanoid>();
                    humanoid.m_boss = kind == "Boss";
                    if (kind != "Animal")
                    {
                        // Its attacks are the table's entries, also when another entry leads to it (an altar's boss).
                        string[] own = (EntryOf(name).Key ?? name).Split('>');
                        var attacks = new List<GameObject>();
                        foreach (string attack in own.Skip(1)) { KeyValuePair<string, string> item = EntryOf(attack); attacks.Add(Get(item.Key, item.Value)); }
                        humanoid.m_defaultItems = attacks.Count > 0 ? attacks.ToArray() : new[] { Get(name + "_attack", "OneHandedWeapon") };
                    }
                    go.AddComponent<MonsterAI>();
                    go.AddComponent<CharacterDrop>();
                    if (name == "Boar" || name == "Hen" || name == "Lox_Calf") go.AddComponent<Tameable>();
                    break;
                case "Player":
                    go.layer = LayerMask.NameToLayer("character");
                    go.AddComponent<CapsuleCollider>().center = Vector3.up;
                    go.AddComponent<Skills>();
                    go.AddComponent<Player>();
                    break;
                case "Destructible":
                    go.AddComponent<Destructible>();
                    break;
                case "SpawnArea":
                    go.AddComponent<Destructible>();
                    go.AddComponent<SpawnArea>();
                    break;
                case "CreatureSpawner":
                    go.AddComponent<CreatureSpawner>();
                    break;
                case "Pickable":
                    go.AddComponent<Pickable>();
                    break;
                case "Projectile":
                    // It falls as anything thrown does.
                    go.AddComponent<Projectile>().m_gravity = 9.81f;
                    break;
                case "TreeBase":
                    go.AddComponent<TreeBase>();
                    break;
                case "Brush":
                    go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
                    go.AddComponent<TerrainOp>();
                    break;
                case "Effect":
                    break;
                case "Trader":
                    go.AddComponent<CapsuleCollider>().center = Vector3.up;
                    go.AddComponent<Trader>().m_name = name;
                    break;
                default:
                    go.layer = LayerMask.NameToLayer("piece");
                    BoxCollider box = go.AddComponent<BoxCollider>();
                    box.center = new Vector3(0f, 0.5f, 0f);
                    // A roof: a 2 m square 2 m above its foot, as on its posts, so what stands at its foot is under it.
                    if (kind == "Roof") { box.center = new Vector3(0f, 2f, 0f); box.size = new Vector3(2f, 0.2f, 2f); }
                    go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
                    go.AddComponent<WearNTear>();
                    if (kind == "Door") go.AddComponent<Door>();
                    else if (kind == "Bed") go.AddComponent<Bed>();
                    else if (kind == "Container") go.AddComponent<Container>();
                    else if (kind == "TombStone") { go.AddComponent<Container>(); go.AddComponent<TombStone>().m_lootStatusEffect = Effect("CorpseRun"); }
                    else if (kind == "CraftingStation") go.AddComponent<CraftingStation>().m_name = "$piece_" + name.ToLowerInvariant();
                    else if (kind == "Fireplace") { go.AddComponent<Fireplace>(); go.AddComponent<SmokeSpawner>().m_smokePrefab = Get("smoke", "Smoke"); }
                    else if (kind == "Sign") go.AddComponent<Sign>();
                    else if (kind == "StationExtension") go.AddComponent<StationExtension>();
                    else if (kind == "Portal") go.AddComponent<TeleportWorld>();
                    else if (kind == "Vegvisir") go.AddComponent<Vegvisir>().m_locations.Add(new Vegvisir.VegvisrLocation { m_locationName = parts[1], m_pinName = parts[1], m_pinType = Minimap.PinType.Boss });
                    else if (kind == "Altar") { OfferingBowl bowl = go.AddComponent<OfferingBowl>(); bowl.m_name = "$piece_offerbowl"; bowl.m_bossPrefab = Get(parts[1], "Boss"); }
                    else if (kind == "BossStone") AddStand(go.AddComponent<BossStone>());
                    else if (kind == "Plant") go.AddComponent<Plant>().m_grownPrefabs = new[] { Get(parts[1], "Pickable") };
                    break;
            }
        }
        s_made[key] = go;
        return go;
    }

    /// <summary>The kind the table gives a name, if any.</summary>
    private static string KindOf(string name)
    {
        return EntryOf(name).Value;
    }

    /// <summary>The table's entry for a name (with the parts it leads to) and its kind, if any.</summary>
    private static KeyValuePair<string, string> EntryOf(string name)
    {
        foreach (KeyValuePair<string, string> entry in Entries())
            if (entry.Key.Split('>')[0] == name) return entry;
        return default;
    }

    /// <summary>A boss stone's item stand, where the boss's trophy is offered: a child around the stone, which the player's rays meet first.</summary>
    private static void AddStand(BossStone stone)
    {
        var stand = new GameObject("itemstand");
        stand.layer = LayerMask.NameToLayer("piece");
        stand.transform.SetParent(stone.transform, false);
        BoxCollider box = stand.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.6f, 0f);
        box.size = new Vector3(1.2f, 1.2f, 1.2f);
        stand.AddComponent<ItemStand>().m_name = "$piece_itemstand";
    }

    /// <summary>The location's interior 5000 m above it, with the gateway pair: the entrance below leads to the exit inside, and back.</summary>
    private static void AddInterior(Location location)
    {
        var interior = new GameObject("Interior");
        interior.transform.SetParent(location.transform, false);
        interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
        location.m_generator = interior.AddComponent<DungeonGenerator>();
        location.m_hasInterior = true;
        location.m_interiorTransform = interior.transform;
        Teleport entrance = Gateway("Entrance", location.transform);
        Teleport exit = Gateway("Exit", interior.transform);
        entrance.m_targetPoint = exit;
        exit.m_targetPoint = entrance;
    }

    /// <summary>MorkBorg's fort: its key gate across the way in, with the gateway's entrance behind it, and the walls and the
    /// pillar of the gate's alcove.</summary>
    private static void AddFort(Location location)
    {
        FortPart("Morkhalla_jotun_gate", "Door", location, new Vector3(0f, 0f, 4f));
        FortPart("Morkhalla_Wall_20", "Piece", location, new Vector3(0f, -2.5f, 10f));
        FortPart("Morkhalla_Wall_20", "Piece", location, new Vector3(10f, -2.5f, 0f));
        FortPart("Morkhalla_StonePillar", "Piece", location, new Vector3(10f, -2.25f, 10f));
        location.transform.Find("Entrance").localPosition = new Vector3(0f, 0f, 8f);
    }

    private static void FortPart(string name, string kind, Location location, Vector3 at)
    {
        GameObject part = UnityEngine.Object.Instantiate(Get(name, kind), location.transform);
        part.name = name;
        part.transform.localPosition = at;
    }

    private static Teleport Gateway(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<Teleport>();
    }
}
