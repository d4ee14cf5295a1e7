/*
 * Declares admin-only BepInEx config entries for vampire bosses, boss items, recipes, shrine
 * range, revives and lair placement, plus values derived from them. Bind must run before any entry
 * is read. BindLair adds per-lair entries into a dictionary on demand. Drops parses the
 * starred-drop string lazily and caches the list; that cache is cleared when the entry changes or
 * the file reloads. RecipesChanged fires on any change in the Items section and on reload, so
 * listeners can rebuild recipes. SlsByClone reparses its string on every call and returns a fresh
 * dictionary.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-09 additional config entries.
    /// </summary>
    internal static class VgConfig9
    {
        internal static ConfigEntry<bool> RemoveVanillaBosses;
        internal static ConfigEntry<float> HealthMultiplier;
        internal static ConfigEntry<float> DamageMultiplier;
        internal static ConfigEntry<float> BossTorporSeconds;
        internal static ConfigEntry<string> SlsModifiers;

        internal static ConfigEntry<string> HatefulBloodRecipe;
        internal static ConfigEntry<string> SwampKeyRecipe;
        internal static ConfigEntry<string> ShrineHolyWaterRecipe;
        internal static ConfigEntry<string> StarredDropTable;
        internal static ConfigEntry<int> TearsPerEgg;

        internal static ConfigEntry<float> ShrineRange;

        internal static ConfigEntry<float> ReviveBloodCost;
        internal static ConfigEntry<float> ReviveHealthFraction;
        internal static ConfigEntry<float> BondDamageFactor;
        internal static ConfigEntry<int> BondThreshold;

        /// <summary>
        /// Keyed by lair name and filled only through BindLair.
        /// </summary>
        internal static readonly Dictionary<string, ConfigEntry<float>> LairMinDistance =
            new Dictionary<string, ConfigEntry<float>>();

        /// <summary>
        /// A null _drops means "not parsed yet"; the first read of Drops parses and stores the
        /// list.
        /// </summary>
        private static List<StarredDrop> _drops;
        internal static List<StarredDrop> Drops => _drops ?? (_drops = ParseDrops());

        internal static event Action RecipesChanged;

        /// <summary>
        /// A second call for the same lair keeps the first entry and its default; the later
        /// defaultMin and explanation are ignored.
        /// </summary>
        internal static void BindLair(ConfigFile cfg, string lair, float defaultMin, string explanation)
        {
            if (LairMinDistance.ContainsKey(lair)) return;
            LairMinDistance[lair] = cfg.Bind(
                "Lairs", lair + "MinDistance", defaultMin,
                Admin("Minimum distance from the world centre (m) for " + lair + ". " + explanation +
                      " New worlds only.", new AcceptableValueRange<float>(0f, 10500f)));
        }

        internal static void Bind(ConfigFile cfg)
        {
            RemoveVanillaBosses = cfg.Bind("Bosses", "RemoveVanillaBosses", true,
                Admin("If true: new worlds get no vanilla boss locations and no Hildir quest dungeons (the vampire "
                      + "lairs replace them); in existing worlds the vanilla altars refuse to summon and Hildir's "
                      + "quest bosses do not spawn. Nothing is deleted. If false: vanilla bosses work as vanilla, "
                      + "next to the vampire bosses."));
            HealthMultiplier = cfg.Bind("Bosses", "HealthMultiplier", 5f,
                Admin("Vampire boss health = vanilla health x this.", new AcceptableValueRange<float>(0.1f, 100f)));
            DamageMultiplier = cfg.Bind("Bosses", "DamageMultiplier", 2f,
                Admin("Vampire boss damage = vanilla damage x this.", new AcceptableValueRange<float>(0.1f, 100f)));
            BossTorporSeconds = cfg.Bind("Bosses", "TorporSeconds", 60f,
                Admin("A vampire boss at 0 health lies in torpor this long. A vampire may drain it meanwhile;"
                      + " otherwise it dies normally.", new AcceptableValueRange<float>(5f, 3600f)));
            // The default is built from the seat bosses at bind time, so VampireBosses must be
            // usable before Bind runs.
            SlsModifiers = cfg.Bind("Bosses", "SlsModifier", DefaultSls(),
                Admin("StarLevelSystem boss modifier per vampire boss, as Clone=Modifier pairs (see the P-VAMP-09"
                      + " report for how it is applied)."));

            HatefulBloodRecipe = cfg.Bind("Items", "HatefulBloodRecipe", "Bloodbag:5,BlackCore:1",
                Admin("Hateful Blood recipe at the Galdr table (item:amount, comma separated)."));
            SwampKeyRecipe = cfg.Bind("Items", "SwampKeyRecipe", "Bronze:1,AncientSeed:3",
                Admin("Swamp key recipe at the Workbench."));
            ShrineHolyWaterRecipe = cfg.Bind("Items", "ShrineHolyWaterRecipe", "Honey:1,Resin:1",
                Admin("Holy water recipe usable only near a Favor of the Gods shrine at patron tier III or higher."));
            // The default is StarredDrops.Defaults written out by Format, the same text form
            // ParseDrops reads back.
            StarredDropTable = cfg.Bind("BossItems", "StarredDrops",
                StarredDrops.Format(StarredDrops.Defaults),
                Admin("Extra drops from starred creatures, as Creature:MinStars:Item:Chance:Amount entries. "
                      + "'N stars' = Valheim level N+1."));
            TearsPerEgg = cfg.Bind("BossItems", "TearsPerEgg", 2,
                Admin("Dragon tears dropped when a dragon egg is broken with a weapon or pickaxe.",
                      new AcceptableValueRange<int>(0, 100)));

            ShrineRange = cfg.Bind("Holy", "ShrineRange", 10f,
                Admin("Shrine holy water can be crafted within this many metres of a Favor of the Gods shrine.",
                      new AcceptableValueRange<float>(1f, 100f)));

            ReviveBloodCost = cfg.Bind("Revive", "BloodCost", 30f,
                Admin("Blood a vampire gives to revive a fallen vampire ally.", new AcceptableValueRange<float>(0f, 1000f)));
            ReviveHealthFraction = cfg.Bind("Revive", "HealthFraction", 0.25f,
                Admin("Health (fraction of max) of a vampire revived by blood.", new AcceptableValueRange<float>(0.01f, 1f)));
            BondThreshold = cfg.Bind("Revive", "BondThreshold", 3,
                Admin("On this many revives by the same reviver, the revived vampire becomes blood-bound to the "
                      + "reviver.", new AcceptableValueRange<int>(1, 100)));
            BondDamageFactor = cfg.Bind("Revive", "BondDamageFactor", 0.5f,
                Admin("Damage factor of a blood-bound vampire against the one they are bound to.",
                      new AcceptableValueRange<float>(0f, 1f)));

            // Only the cache is cleared here; the new text is parsed on the next Drops read, and
            // bad entries are logged then.
            StarredDropTable.SettingChanged += (_, __) => { _drops = null; };
            // Filters on section name; StarredDrops sits in BossItems, not Items, so it never
            // fires RecipesChanged. The null-conditional chain simply skips events that carry no
            // setting.
            cfg.SettingChanged += (_, e) =>
            {
                if (e?.ChangedSetting?.Definition?.Section == "Items") RecipesChanged?.Invoke();
            };
            // A reload can change any section, so it clears the drop cache and fires
            // RecipesChanged unconditionally.
            cfg.ConfigReloaded += (_, __) => { _drops = null; RecipesChanged?.Invoke(); };
        }

        /// <summary>
        /// Produces one CloneName=Shielded pair per seat boss, joined by ", ", which is the format
        /// SlsByClone reads.
        /// </summary>
        private static string DefaultSls()
        {
            var pairs = new List<string>();
            foreach (var b in VampireBosses.SeatBosses)
                pairs.Add(VampireBosses.CloneName(b) + "=Shielded");
            return string.Join(", ", pairs);
        }

        /// <summary>
        /// Splits on ',' or ';' and drops empty pieces. A piece with no '=' or with '=' first is
        /// skipped, keys and values are trimmed, and a later duplicate key overwrites an earlier
        /// one. Keys compare ordinally, so case matters. For example, "A=Shielded;B;=X" gives only
        /// {A: Shielded}, and a null value gives an empty dictionary.
        /// </summary>
        internal static Dictionary<string, string> SlsByClone()
        {
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in (SlsModifiers.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0) continue;
                dict[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
            }
            return dict;
        }

        /// <summary>
        /// Bad entries are collected by StarredDrops.Parse, logged one warning each, and left out;
        /// the valid ones are still returned.
        /// </summary>
        private static List<StarredDrop> ParseDrops()
        {
            var bad = new List<string>();
            var list = StarredDrops.Parse(StarredDropTable.Value, bad);
            foreach (var b in bad) Plugin.Log.LogWarning("[BossItems] entry ignored: " + b);
            return list;
        }

        /// <summary>
        /// Marks every entry here as admin-only for the configuration manager; a null range leaves
        /// the value unconstrained.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
