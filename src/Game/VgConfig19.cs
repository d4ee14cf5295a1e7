/*
 * Binds the admin-only BepInEx config entries of the gear system, all in one section named Gear,
 * and offers parsed views of them. Bind must run once before any other member is read, because it
 * fills the entry fields and arrays that the properties and helpers dereference. During Bind, a
 * few entries whose stored text matches an earlier default literal are rewritten through
 * GearDefaults.UpgradeOldDefault, and only then are the change handlers attached. S, SilverPieces
 * and StrikeWeapons parse on first read and keep the result until a Gear setting changes or the
 * file reloads; at that point the caches are dropped and Changed is raised.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game {
/// <summary>P-VAMP-19: the config entries of the gear and bench/forge system (section Gear).
/// Changed fires after a setting change in that section or a reload of the config file.<para/>
/// Old Deep North defaults and the old generation gate default are replaced by the current ones
/// when the stored value still equals the old default.</summary>
internal static class VgConfig19 {
    // ------------------------------------------------------- the Gear entries
    internal static ConfigEntry<float> VampireArmorFactor, VampireWeaponFactor, HunterArmorFactor, HunterWeaponFactor;
    /// <summary>
    /// Text made of tier=generation pairs. Build parses it into GearSettings.Gates, and a given bad
    /// text has its parse problems logged only once.
    /// </summary>
    internal static ConfigEntry<string> VampireGenerationGates;
    /// <summary>
    /// Per-piece resistance ratings, each limited to 0..100. Build copies them into GearSettings.
    /// </summary>
    internal static ConfigEntry<float> VampireHelmetSunResist, VampireChestSilverResist,
        VampireLegsGarlicResist, VampireCapeHolyResist;
    /// <summary>
    /// Build copies these into GearSettings. Drain reduction, damage reduction and the cap are
    /// limited to 0..1, the leg boost to 0..10 and the ward radius to 0..200 metres.
    /// </summary>
    internal static ConfigEntry<float> HunterHelmetDrainReduction, HunterChestDamageReduction,
        HunterLegsGarlicBoost, HunterCapeWardRadius, HunterReductionCap;
    /// <summary>8 per-(side, tier) source rows: sources per posture.</summary>
    internal static readonly ConfigEntry<string>[] VampireSources = new ConfigEntry<string>[8],
        HunterSources = new ConfigEntry<string>[8];
    /// <summary>8 per-(side, tier) recipe rows: Recipes per posture.</summary>
    internal static readonly ConfigEntry<string>[] VampireRecipes = new ConfigEntry<string>[8],
        HunterRecipes = new ConfigEntry<string>[8];
    /// <summary>
    /// Burn damage per silver piece per tick, and the seconds between ticks. The interval's range
    /// floor of 0.5 keeps the spacing above zero.
    /// </summary>
    internal static ConfigEntry<float> SilverBurnDamage, SilverBurnInterval;
    /// <summary>
    /// Parsed into the cached SilverPieces set. The cache is cleared on any Gear change or reload.
    /// </summary>
    internal static ConfigEntry<string> SilverBurnPieces;
    /// <summary>
    /// Limited to 1..10 by its range. It is read straight from the entry, since this class keeps no
    /// cache for it.
    /// </summary>
    internal static ConfigEntry<float> SilverStrikeWeakness;
    /// <summary>4 per-tier weapon source/recipe rows ((vampire, hunter) × (BlackForest…DeepNorth)).</summary>
    internal static readonly ConfigEntry<string>[] VampireWeaponSource = new ConfigEntry<string>[4],
        HunterWeaponSource = new ConfigEntry<string>[4], VampireWeaponRecipe = new ConfigEntry<string>[4],
        HunterWeaponRecipe = new ConfigEntry<string>[4];
    /// <summary>
    /// The two hammer costs use the same 'Item:amount' format as the recipe rows. BloodAltarPrefab
    /// is the prefab name searched for near a Blood forge.
    /// </summary>
    internal static ConfigEntry<string> HunterBenchRecipe, BloodForgeRecipe, BloodAltarPrefab;
    /// <summary>
    /// Search radius in metres around a Blood forge, limited to 1..100.
    /// </summary>
    internal static ConfigEntry<float> BloodForgeAltarRadius;
    // P-VAMP-20: Epic Loot effects of the set (flag + 7 rating roll ranges) and the root set's sources and recipes
    internal static ConfigEntry<bool> EpicLootEffects;
    /// <summary>
    /// Seven roll-range texts that share the ElText description. Nothing in this class parses them.
    /// </summary>
    internal static ConfigEntry<string> ElSunValues, ElGarlicValues, ElSilverValues, ElHolyValues,
        ElVsVampireValues, ElSilverStrikeValues, ElHolyWardValues;
    /// <summary>
    /// Single entries for the second Swamp set. They are not array slots; ArmorSourceText and
    /// ArmorRecipeText read them only for root-set definitions.
    /// </summary>
    internal static ConfigEntry<string> VampireRootSources, HunterRootSources,
        VampireRootRecipes, HunterRootRecipes;
    // P-VAMP-21: which weapons count as silver for Epic Loot's Silver strike plus the cover variant;
    // the weapon list is cached
    internal static ConfigEntry<string> SilverStrikeWeapons, SilverStrikeVampirizmCovers;
    /// <summary>
    /// Flag for the recipe-based silver rule. It is only bound and stored here.
    /// </summary>
    internal static ConfigEntry<bool> SilverStrikeRecipeRule;
    /// <summary>
    /// Backing cache for StrikeWeapons. Null means not parsed yet, and both change handlers set it
    /// back to null.
    /// </summary>
    private static HashSet<string> _strikeWeapons;
    /// <summary>
    /// Uses the same parser as SilverPieces. The assignment inside the ?? expression stores the
    /// set, so later reads skip parsing until the cache is cleared.
    /// </summary>
    internal static HashSet<string> StrikeWeapons =>
        _strikeWeapons ?? (_strikeWeapons = GearRules.ParseSilverPieces(SilverStrikeWeapons.Value));
    /// <summary>
    /// Not cached: every read parses SilverStrikeVampirizmCovers again, so it follows the current
    /// value with no reset needed.
    /// </summary>
    internal static GearRules.VampirizmSilverCover VampirizmCover =>
        GearRules.ParseVampirizmCover(SilverStrikeVampirizmCovers.Value);

    /// <summary>
    /// Shared description of all sixteen armour source rows (eight tiers for each of the two
    /// sides).
    /// </summary>
    private const string SourcesText = "Vanilla prefabs cloned for this tier's helmet, chest, legs and cape " +
        "(comma separated; '/' lists fallbacks). Read at start-up; a missing prefab skips that piece with one warning.";
    /// <summary>
    /// Shared by all sixteen armour recipe rows. The '|' separator marks the four piece segments
    /// that ArmorRecipeText later splits apart.
    /// </summary>
    private const string RecipesText = "Recipes for this tier's helmet | chest | legs | cape " +
        "([Items] format 'Item:amount, Item:amount', pieces separated by '|').";
    /// <summary>
    /// Shared by the eight weapon source rows (four tiers for each of the two sides).
    /// </summary>
    private const string WeaponSourceText =
        "Vanilla prefab cloned for this signature weapon ('/' lists fallbacks). Read at start-up; missing = skipped with one warning.";
    /// <summary>
    /// Shared by the eight weapon recipe rows.
    /// </summary>
    private const string WeaponRecipeText = "Recipe of this signature weapon ([Items] format).";
    /// <summary>A description marked admin-only for the configuration manager.</summary>
    private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
        new ConfigDescription(text, range, new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } });
    /// <summary>P-VAMP-20: the Epic Loot set-effect text (shared by the seven roll-range entries).</summary>
    private static string ElText(string what) =>
        "Epic Loot roll ranges of " + what + " per rarity: 'Rarity=min-max/increment' for Magic, Rare, " +
        "Epic, Legendary, Mythic, Ancient. Read at start-up.";

    /// <summary>Raised after a setting change in the Gear section or a reload of the config file.</summary>
    internal static event Action Changed;

    /// <summary>
    /// Order of work: bind the scalar entries, fill the per-tier arrays in two loops, bind the root
    /// and silver-strike entries, rewrite outdated stored defaults, and only then hook the change
    /// events. Calling it twice would add the handlers a second time.
    /// </summary>
    internal static void Bind(ConfigFile cfg) {
        // The four factors use a 0..10 range. The wearer or holder check described in the text is
        // applied outside this class.
        VampireArmorFactor = cfg.Bind("Gear", "VampireArmorFactor", 1.1f, Admin("Armour multiplier of vampire gear for a vampire wearer (others get the vanilla value).", new AcceptableValueRange<float>(0f, 10f)));
        VampireWeaponFactor = cfg.Bind("Gear", "VampireWeaponFactor", 1.1f, Admin("Damage multiplier of vampire weapons in a vampire's hands (others get the vanilla value).", new AcceptableValueRange<float>(0f, 10f)));
        HunterArmorFactor = cfg.Bind("Gear", "HunterArmorFactor", 1.1f, Admin("Armour multiplier of hunter gear for a human wearer (vampires get the vanilla value).", new AcceptableValueRange<float>(0f, 10f)));
        HunterWeaponFactor = cfg.Bind("Gear", "HunterWeaponFactor", 1.1f, Admin("Damage multiplier of hunter weapons in a human's hands (vampires get the vanilla value).", new AcceptableValueRange<float>(0f, 10f)));
        // A lower number passes more gates. With this default, a generation 9 vampire passes
        // Mistlands (9 ≤ 10) and Ashlands (9 ≤ 9) but not DeepNorth (9 > 8).
        VampireGenerationGates = cfg.Bind("Gear", "VampireGenerationGates", "Mistlands=10, Ashlands=9, DeepNorth=8",
            Admin("Tier=generation: vampire gear of that tier can be crafted, and gives its bonuses, only to vampires of that generation or stronger (lower number). Tiers not listed have no gate."));
        VampireHelmetSunResist = cfg.Bind("Gear", "VampireHelmetSunResist", 10f, Admin("Sun resistance rating of each vampire helmet worn by a vampire (adds to generation, brews and gear ratings).", new AcceptableValueRange<float>(0f, 100f)));
        VampireChestSilverResist = cfg.Bind("Gear", "VampireChestSilverResist", 10f, Admin("Silver resistance rating of each vampire chest piece worn by a vampire.", new AcceptableValueRange<float>(0f, 100f)));
        VampireLegsGarlicResist = cfg.Bind("Gear", "VampireLegsGarlicResist", 10f, Admin("Garlic resistance rating of each vampire legs piece worn by a vampire.", new AcceptableValueRange<float>(0f, 100f)));
        VampireCapeHolyResist = cfg.Bind("Gear", "VampireCapeHolyResist", 10f, Admin("Holy resistance rating of each vampire cape worn by a vampire.", new AcceptableValueRange<float>(0f, 100f)));
        // A fraction in 0..1; with 0.25, a bite takes a quarter less health and blood.
        HunterHelmetDrainReduction = cfg.Bind("Gear", "HunterHelmetDrainReduction", 0.25f, Admin("Hunter helmet on a human: fraction less health and blood a vampire's bite (sip and drain) takes.", new AcceptableValueRange<float>(0f, 1f)));
        HunterChestDamageReduction = cfg.Bind("Gear", "HunterChestDamageReduction", 0.15f, Admin("Hunter chest piece on a human: fraction less damage taken from vampire players.", new AcceptableValueRange<float>(0f, 1f)));
        // With 0.5, Garlic Exposure's extra damage is multiplied by 1 + 0.5 = 1.5.
        HunterLegsGarlicBoost = cfg.Bind("Gear", "HunterLegsGarlicBoost", 0.5f, Admin("Hunter legs on a human: a Garlic Exposed vampire hit by this human takes Garlic Exposure's extra damage times (1 + this).", new AcceptableValueRange<float>(0f, 10f)));
        HunterCapeWardRadius = cfg.Bind("Gear", "HunterCapeWardRadius", 20f, Admin("Hunter cape on a human: a vampire within this many metres cannot start Mist Escape (holy ward). 0 = off.", new AcceptableValueRange<float>(0f, 200f)));
        // Upper bound for the combined reductions. The combining itself happens where
        // GearSettings.HunterReductionCap is read.
        HunterReductionCap = cfg.Bind("Gear", "HunterReductionCap", 0.75f, Admin("Highest total drain reduction (helmet + Epic Loot Holy ward) and vampire damage reduction a human can have.", new AcceptableValueRange<float>(0f, 1f)));
        // With the defaults, a vampire wearing two silver pieces takes 2 × 2 = 4 damage every 3
        // seconds, before Silver resistance.
        SilverBurnDamage = cfg.Bind("Gear", "SilverBurnDamage", 2f, Admin("Hunter silver gear on a vampire: damage per silver piece per burn tick, reduced by the vampire's Silver resistance. Never drops health below 1.", new AcceptableValueRange<float>(0f, 1000f)));
        SilverBurnInterval = cfg.Bind("Gear", "SilverBurnInterval", 3f, Admin("Seconds between two silver burn ticks.", new AcceptableValueRange<float>(0.5f, 600f)));
        SilverBurnPieces = cfg.Bind("Gear", "SilverBurnPieces", "HunterArmor, VG_HuntSilverSword_Mistlands, VG_HuntCrossbow_BlackForest",
            Admin("Hunter pieces that count as silver (prefab names; 'HunterArmor' = every hunter armour piece)."));
        SilverStrikeWeakness = cfg.Bind("Gear", "SilverStrikeWeakness", 2f, Admin("Silver weakness factor that Epic Loot's Silver strike applies to a vampire (scaled by the effect, reduced by Silver resistance). P-VAMP-21: only hits with silver weapons; when Vampirizm already applied its own silver weakness to the hit, only the part above it is added.", new AcceptableValueRange<float>(1f, 10f)));
        HunterBenchRecipe = cfg.Bind("Gear", "HunterBenchRecipe", "Wood:10, Flint:4", Admin("Hammer cost of the Hunter's bench ([Items] format). Built near a workbench, humans only."));
        BloodForgeRecipe = cfg.Bind("Gear", "BloodForgeRecipe", "Stone:10, Wood:10, Bloodbag:2", Admin("Hammer cost of the Blood forge ([Items] format). Built near a workbench, vampires only."));
        BloodForgeAltarRadius = cfg.Bind("Gear", "BloodForgeAltarRadius", 10f, Admin("A Blood forge works only with a Vampirizm blood altar within this many metres of it.", new AcceptableValueRange<float>(1f, 100f)));
        BloodAltarPrefab = cfg.Bind("Gear", "BloodAltarPrefab", "blood_altar", Admin("Prefab name of Vampirizm's blood altar piece that a Blood forge needs nearby."));
        // P-VAMP-20: Epic Loot effects
        EpicLootEffects = cfg.Bind("Gear", "EpicLootEffects", true, Admin("Register the seven Blóðætt magic effects with Epic Loot when it is installed (read at start-up)."));
        // The four resistance entries share one default ladder. Each rarity's range lies above or
        // overlaps the one before it.
        ElSunValues = cfg.Bind("Gear", "EpicLootSunResistValues", "Magic=2-4/1, Rare=3-6/1, Epic=4-8/1, Legendary=6-10/1, Mythic=8-12/1, Ancient=10-15/1", Admin(ElText("Sun resistance (rating points, vampires only)")));
        ElGarlicValues = cfg.Bind("Gear", "EpicLootGarlicResistValues", "Magic=2-4/1, Rare=3-6/1, Epic=4-8/1, Legendary=6-10/1, Mythic=8-12/1, Ancient=10-15/1", Admin(ElText("Garlic resistance (rating points, vampires only)")));
        ElSilverValues = cfg.Bind("Gear", "EpicLootSilverResistValues", "Magic=2-4/1, Rare=3-6/1, Epic=4-8/1, Legendary=6-10/1, Mythic=8-12/1, Ancient=10-15/1", Admin(ElText("Silver resistance (rating points, vampires only)")));
        ElHolyValues = cfg.Bind("Gear", "EpicLootHolyResistValues", "Magic=2-4/1, Rare=3-6/1, Epic=4-8/1, Legendary=6-10/1, Mythic=8-12/1, Ancient=10-15/1", Admin(ElText("Holy resistance (rating points, vampires only)")));
        ElVsVampireValues = cfg.Bind("Gear", "EpicLootBonusVsVampiresValues", "Magic=3-6/1, Rare=5-8/1, Epic=7-11/1, Legendary=9-14/1, Mythic=12-18/1, Ancient=15-25/1", Admin(ElText("Bonus damage against vampires (percent, humans only)")));
        // This default steps by 5, while the other six step by 1.
        ElSilverStrikeValues = cfg.Bind("Gear", "EpicLootSilverStrikeValues", "Magic=10-20/5, Rare=15-25/5, Epic=20-35/5, Legendary=30-45/5, Mythic=40-60/5, Ancient=50-75/5", Admin(ElText("Silver strike (percent of the silver weakness, humans only)")));
        ElHolyWardValues = cfg.Bind("Gear", "EpicLootHolyWardValues", "Magic=5-10/1, Rare=8-13/1, Epic=10-16/1, Legendary=13-20/1, Mythic=16-25/1, Ancient=20-30/1", Admin(ElText("Holy ward (percent less blood drained, humans only)")));
        // ------------------ per-(side, tier) source/recipe rows
        string[] armorTiers = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth" };
        // The position in these lists becomes the array index. Armour index 7 and weapon index 3
        // are therefore both DeepNorth, and the rewrites below rely on that.
        string[] weaponTiers = { "BlackForest", "Mountain", "Mistlands", "DeepNorth" };
        // For example, t = 5 binds VampireSources_Mistlands, HunterSources_Mistlands,
        // VampireRecipes_Mistlands and HunterRecipes_Mistlands. Both sides' source rows start from
        // the same default, while each side has its own recipe default.
        for (int t = 0; t < armorTiers.Length; t++) {
            string s = "_" + armorTiers[t];
            VampireSources[t] = cfg.Bind("Gear", "VampireSources" + s, GearDefaults.ArmorSourceDefaults[t], Admin(SourcesText));
            HunterSources[t] = cfg.Bind("Gear", "HunterSources" + s, GearDefaults.ArmorSourceDefaults[t], Admin(SourcesText));
            VampireRecipes[t] = cfg.Bind("Gear", "VampireRecipes" + s, GearDefaults.VampireArmorRecipeDefaults[t], Admin(RecipesText));
            HunterRecipes[t] = cfg.Bind("Gear", "HunterRecipes" + s, GearDefaults.HunterArmorRecipeDefaults[t], Admin(RecipesText));
        }
        // Fills indices 0..3 of each four-slot weapon array, so those arrays must stay the same
        // length as weaponTiers.
        for (int t = 0; t < weaponTiers.Length; t++) {
            string s = "_" + weaponTiers[t];
            VampireWeaponSource[t] = cfg.Bind("Gear", "VampireWeaponSource" + s, GearDefaults.VampireWeaponSourceDefaults[t], Admin(WeaponSourceText));
            HunterWeaponSource[t] = cfg.Bind("Gear", "HunterWeaponSource" + s, GearDefaults.HunterWeaponSourceDefaults[t], Admin(WeaponSourceText));
            VampireWeaponRecipe[t] = cfg.Bind("Gear", "VampireWeaponRecipe" + s, GearDefaults.VampireWeaponRecipeDefaults[t], Admin(WeaponRecipeText));
            HunterWeaponRecipe[t] = cfg.Bind("Gear", "HunterWeaponRecipe" + s, GearDefaults.HunterWeaponRecipeDefaults[t], Admin(WeaponRecipeText));
        }
        // the second Swamp tier (Swamp Root): root armour cloned from vanilla (P-VAMP-20)
        VampireRootSources = cfg.Bind("Gear", "VampireSources_SwampRoot", "HelmetRoot, ArmorRootChest, ArmorRootLegs, CapeTrollHide",
            Admin("Vanilla prefabs cloned for this tier's helmet, chest, legs and cape (comma separated; '/' lists fallbacks). Read at start-up; a missing prefab skips that piece with one warning. Second Swamp set (root armour look); vanilla has no root cape, so the cape clones the Troll hide cape."));
        // Uses the same key pattern as the loop rows (suffix _SwampRoot) but is a separate field.
        // Both sides share the same default prefab list.
        HunterRootSources = cfg.Bind("Gear", "HunterSources_SwampRoot", "HelmetRoot, ArmorRootChest, ArmorRootLegs, CapeTrollHide",
            Admin("Vanilla prefabs cloned for this tier's helmet, chest, legs and cape (comma separated; '/' lists fallbacks). Read at start-up; a missing prefab skips that piece with one warning. Second Swamp set (root armour look); vanilla has no root cape, so the cape clones the Troll hide cape."));
        // Four segments in helmet | chest | legs | cape order, matching the slot positions
        // ArmorRecipeText indexes.
        VampireRootRecipes = cfg.Bind("Gear", "VampireRecipes_SwampRoot", "Root:10, ElderBark:10, LeatherScraps:4, Bloodbag:4 | Root:10, ElderBark:10, DeerHide:2, Bloodbag:5 | Root:10, ElderBark:10, DeerHide:2, Bloodbag:5 | TrollHide:10, Root:4, ElderBark:4, Bloodbag:3",
            Admin("Recipes for this tier's helmet | chest | legs | cape ([Items] format 'Item:amount, Item:amount', pieces separated by '|'). Second Swamp set (root armour)."));
        HunterRootRecipes = cfg.Bind("Gear", "HunterRecipes_SwampRoot", "Root:10, ElderBark:10, LeatherScraps:4, VG_Garlic:3 | Root:10, ElderBark:10, DeerHide:2, VG_Garlic:3 | Root:10, ElderBark:10, DeerHide:2, VG_Garlic:4 | TrollHide:10, Root:4, ElderBark:4, VG_Garlic:3",
            Admin("Recipes for this tier's helmet | chest | legs | cape ([Items] format 'Item:amount, Item:amount', pieces separated by '|'). Second Swamp set (root armour)."));
        // P-VAMP-21: which weapons count as silver for Epic Loot's Silver strike — the weapon list,
        // the recipe rule (a weapon that needs silver counts) and which silver hits Vampirizm already
        // silver-weakens (the part above that weakness is then added only)
        SilverStrikeWeapons = cfg.Bind("Gear", "SilverStrikeWeapons", "SwordSilver, MaceSilver, KnifeSilver, SpearWolfFang, FistFenrirClaw, BowDraugrFang, BattleaxeCrystal, AtgeirHimminAfl",
            Admin("Weapons (prefab names, comma separated) that count as silver for Epic Loot's Silver strike, besides the SilverBurnPieces hunter pieces and (SilverStrikeRecipeRule) any weapon whose recipe uses Silver. Hits with any other weapon get no Silver strike."));
        // Works alongside SilverStrikeWeapons, which is bound just above with a fixed default
        // weapon list.
        SilverStrikeRecipeRule = cfg.Bind("Gear", "SilverStrikeRecipeRule", true,
            Admin("Also count as silver for Silver strike every weapon whose crafting recipe uses Silver (checked in the game's recipe list, cached per prefab)."));
        // Read through VampirizmCover, which parses it again on every access.
        SilverStrikeVampirizmCovers = cfg.Bind("Gear", "SilverStrikeVampirizmCovers", "Vanilla",
            Admin("Which silver weapons Vampirizm already multiplies by its own silver weakness (Silver strike then adds only the part above it): None, Vanilla (every silver weapon except Blóðætt gear) or All. (interpretation; check in game)"));
        // P-VAMP-21: stored old Deep North defaults are replaced by the current sources and recipes
        Upgrade(VampireSources[7], "HelmetDeepNorthHeavy, ArmorDeepNorthHeavyChest, ArmorDeepNorthHeavylegs, CapeDeepNorth", GearDefaults.ArmorSourceDefaults[7]);
        // Each call compares the stored text with a literal earlier default and swaps in the
        // current GearDefaults value. These calls run before the handlers are hooked below, so
        // their writes raise no Changed event.
        Upgrade(HunterSources[7], "HelmetDeepNorthHeavy, ArmorDeepNorthHeavyChest, ArmorDeepNorthHeavylegs, CapeDeepNorth", GearDefaults.ArmorSourceDefaults[7]);
        Upgrade(VampireWeaponSource[3], "FistDeepNorthClaw/FistFenrirClaw", GearDefaults.VampireWeaponSourceDefaults[3]);
        Upgrade(HunterWeaponSource[3], "MaceDeepNorth/MaceNeedle", GearDefaults.HunterWeaponSourceDefaults[3]);
        Upgrade(VampireRecipes[7], "FlametalNew:14, GiantBloodSack:8 | FlametalNew:16, GiantBloodSack:10 | FlametalNew:16, GiantBloodSack:10 | AskHide:8, GiantBloodSack:6", GearDefaults.VampireArmorRecipeDefaults[7]);
        Upgrade(HunterRecipes[7], "FlametalNew:14, Garlic:8 | FlametalNew:16, Garlic:9 | FlametalNew:16, Garlic:10 | AskHide:8, Garlic:8", GearDefaults.HunterArmorRecipeDefaults[7]);
        Upgrade(VampireWeaponRecipe[3], "FlametalNew:12, GiantBloodSack:10", GearDefaults.VampireWeaponRecipeDefaults[3]);
        Upgrade(HunterWeaponRecipe[3], "FlametalNew:12, Silver:10, Garlic:6", GearDefaults.HunterWeaponRecipeDefaults[3]);
        // P-VAMP-24: the previous default 'Mistlands=11, Ashlands=10, DeepNorth=9' becomes
        // 'Mistlands=10, Ashlands=9, DeepNorth=8'
        string newGates = GearDefaults.UpgradeOldDefault(VampireGenerationGates.Value,
            "Mistlands=11, Ashlands=10, DeepNorth=9", "Mistlands=10, Ashlands=9, DeepNorth=8");
        // Same rewrite, done inline for the gates entry with its own log line. Nothing is written
        // or logged when the helper returns the text unchanged.
        if (newGates != VampireGenerationGates.Value) {
            // Writing Value stores the new text in the config file. The change handlers are not
            // attached yet, so this does not clear caches or raise Changed.
            VampireGenerationGates.Value = newGates;
            Plugin.Log.LogInfo("[Gear] VampireGenerationGates: old default replaced by the P-VAMP-24 limits (" + newGates + ").");
        }
        // Hooked last, after every bind and rewrite, so that start-up writes do not reach Changed
        // subscribers.
        cfg.SettingChanged += (_, e) => {
            // The null-conditional chain turns missing event data into a no-op. Changes in other
            // sections leave these caches alone.
            if (e?.ChangedSetting?.Definition?.Section != "Gear") return;
            // Clearing the three caches makes the next read of S, SilverPieces or StrikeWeapons
            // rebuild from current values. VampirizmCover has no cache to clear.
            _settings = null;
            _silver = null;
            _strikeWeapons = null;
            // Raised after the caches are cleared, so a subscriber that reads S here already sees
            // the new values.
            Changed?.Invoke();
        };
        // A reload can change any entry, so the caches are dropped without checking the section.
        cfg.ConfigReloaded += (_, __) => {
            _settings = null;
            _silver = null;
            _strikeWeapons = null;
            Changed?.Invoke();
        };
    }

    /// <summary>Replaces an entry's stored text with the new default when it is still the old one.</summary>
    private static void Upgrade(ConfigEntry<string> e, string oldDefault, string newDefault) {
        // Guards against an entry that was never bound.
        if (e == null) return;
        // The helper decides whether to replace. A result that differs from the stored text is the
        // only trigger for writing and logging.
        string fixedText = GearDefaults.UpgradeOldDefault(e.Value, oldDefault, newDefault);
        if (fixedText != e.Value) {
            e.Value = fixedText;
            // The key from the entry's definition names which row was rewritten in the log.
            Plugin.Log.LogInfo("[Gear] " + e.Definition.Key + ": old Deep North default replaced by the real names/materials (P-VAMP-21).");
        }
    }

    /// <summary>The source text of an armour definition ('' for non-armour).</summary>
    internal static string ArmorSourceText(GearDef d) {
        // A null or non-armour definition yields an empty string.
        if (d == null || !d.IsArmor) return "";
        // Root-set definitions take their side's single SwampRoot entry and ignore Tier. Other
        // definitions index the side's row array by the tier's integer value, so value 7 reads the
        // DeepNorth row. The text is split into four parts.
        var s = GearRules.SplitSources(
            d.IsRootSet ? (d.Side == GearSide.Vampire ? VampireRootSources : HunterRootSources).Value
                : (d.Side == GearSide.Vampire ? VampireSources : HunterSources)[(int)d.Tier].Value, 4);
        // The slot's integer value picks the part, in the helmet, chest, legs, cape order used in
        // the row text.
        return s[(int)d.Slot];
    }
    /// <summary>
    /// Same selection as ArmorSourceText, but over the recipe rows, and split into '|' segments by
    /// SplitPieces.
    /// </summary>
    internal static string ArmorRecipeText(GearDef d) {
        if (d == null || !d.IsArmor) return "";
        var r = GearRules.SplitPieces(
            d.IsRootSet ? (d.Side == GearSide.Vampire ? VampireRootRecipes : HunterRootRecipes).Value
                : (d.Side == GearSide.Vampire ? VampireRecipes : HunterRecipes)[(int)d.Tier].Value, 4);
        // For example, slot value 3 on the default vampire root recipe returns the fourth segment,
        // the one starting with TrollHide:10, which the row descriptions call the cape.
        return r[(int)d.Slot];
    }

    /// <summary>
    /// Snapshot built lazily. Null means it is not built yet or was cleared by a change or reload.
    /// </summary>
    private static GearSettings _settings;
    /// <summary>
    /// Holds the gate text whose problems were last logged, so rebuilds caused by unrelated Gear
    /// changes do not repeat the same warnings.
    /// </summary>
    private static string _gateErrorsFor;  // the gate text already reported as parsing problem
    /// <summary>
    /// The first read after a clear calls Build. Later reads return the same object until the next
    /// Gear change or reload.
    /// </summary>
    internal static GearSettings S => _settings ?? (_settings = Build());

    /// <summary>
    /// Copies the entry values once into a GearSettings object, so readers of S use plain fields.
    /// Gate parse problems are collected in a list rather than logged by the parser.
    /// </summary>
    private static GearSettings Build() {
        var problems = new List<string>();
        var s = new GearSettings {
            VampireArmorFactor = VampireArmorFactor.Value, VampireWeaponFactor = VampireWeaponFactor.Value,
            HunterArmorFactor = HunterArmorFactor.Value, HunterWeaponFactor = HunterWeaponFactor.Value,
            Gates = GearRules.ParseGates(VampireGenerationGates.Value, problems),
            HelmetSun = VampireHelmetSunResist.Value, ChestSilver = VampireChestSilverResist.Value,
            LegsGarlic = VampireLegsGarlicResist.Value, CapeHoly = VampireCapeHolyResist.Value,
            HunterHelmetDrainReduction = HunterHelmetDrainReduction.Value,
            HunterChestDamageReduction = HunterChestDamageReduction.Value,
            HunterLegsGarlicBoost = HunterLegsGarlicBoost.Value,
            HunterCapeWardRadius = HunterCapeWardRadius.Value,
            HunterReductionCap = HunterReductionCap.Value
        };
        // For example, a bad gate text logs its problems on the first build. A later
        // HunterArmorFactor change forces another build with the same gate text, which logs
        // nothing; changing the gate text to a different bad value logs again.
        if (problems.Count > 0 && _gateErrorsFor != VampireGenerationGates.Value) {
            // Updated only when problems exist. If the text is fixed and later set back to the
            // same bad value, its warnings are not logged again.
            _gateErrorsFor = VampireGenerationGates.Value;
            foreach (var p in problems) Plugin.Log.LogWarning("[Gear] VampireGenerationGates: " + p);
        }
        // Returned even when the gates had problems; Gates then holds whatever ParseGates
        // produced.
        return s;
    }

    /// <summary>
    /// Backing cache for SilverPieces, reset together with the other two caches.
    /// </summary>
    private static HashSet<string> _silver;
    /// <summary>
    /// Parses SilverBurnPieces on first read. How the 'HunterArmor' token is treated is decided by
    /// ParseSilverPieces.
    /// </summary>
    internal static HashSet<string> SilverPieces => _silver ?? (_silver = GearRules.ParseSilverPieces(SilverBurnPieces.Value));
}
}
