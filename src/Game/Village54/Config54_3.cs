/*
 * Binds the village-archer section and serves its values through read-only properties that pass
 * each one through a clamp helper on Archers54_3. Besides the master switch, range, shot interval,
 * damage and respawn time, it keeps one archer-count entry per layout in a dictionary keyed by
 * config-key string. CountFor maps a layout to that key and falls back to DefaultCount when no
 * entry matches. Before Bind runs, every getter returns its hard-coded default, still clamped.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ZaltaVel.Game.Village54
{
    /// <summary>P-VAMP-54: village archers (the [VillageArchers] section).</summary>
    internal static class Config54_3
    {
        /// <summary>
        /// The section name under which every archer key is stored in the config file.
        /// </summary>
        private const string Section = "VillageArchers";

        /// <summary>
        /// These entries are null until Bind runs, so the getters below use ?. with a default.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<float> _range;
        private static ConfigEntry<float> _shot;
        private static ConfigEntry<float> _damage;
        private static ConfigEntry<float> _respawn;

        // Per-layout archer count, keyed by the layout's config key.
        private static readonly Dictionary<string, ConfigEntry<int>> Counts =
            new Dictionary<string, ConfigEntry<int>>();

        /// <summary>
        /// Marks every archer entry admin-only. A null range attaches no acceptable-value limit.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Counts is filled by indexer assignment, so running Bind again replaces entries instead
        /// of throwing on duplicate keys.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind(Section, "Enabled", true, Admin(
                "P-VAMP-54: settler archers stand on the watch platforms at the palisade of medium and " +
                "large settlements and Vikings Village towns and shoot raiders (Bloodreavers, monsters) " +
                "and vampires revealed to that place inside it; never unrevealed vampires, mortals or " +
                "settlers."));
            _range = cfg.Bind(Section, "Range", 40f, Admin(
                "P-VAMP-54: how far an archer shoots, metres.", new AcceptableValueRange<float>(10f, 80f)));
            _shot = cfg.Bind(Section, "ShotSeconds", 3f, Admin(
                "P-VAMP-54: seconds between one archer's shots.", new AcceptableValueRange<float>(1f, 30f)));
            _damage = cfg.Bind(Section, "Damage", 18f, Admin(
                "P-VAMP-54: pierce damage of one arrow (a crude bow with wood arrows does about 22).",
                new AcceptableValueRange<float>(1f, 200f)));
            _respawn = cfg.Bind(Section, "RespawnMinutes", 20f, Admin(
                "P-VAMP-54: real minutes before a dead archer's post gets a new archer (the first " +
                "archers come at once).", new AcceptableValueRange<float>(1f, 600f)));
            // Each string here is both the dictionary key and the config key. CountFor reaches an
            // entry only when Archers54_3.ConfigKey(layout) returns exactly this string.
            Counts["VsVillage"] = cfg.Bind(Section, "VsVillage", 2, Admin(
                "P-VAMP-54: archers on the watch platforms of the Meadows village (two posts per platform: " +
                "a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["VsSteading"] = cfg.Bind(Section, "VsSteading", 2, Admin(
                "P-VAMP-54: archers on the watch platforms of the Plains steading (two posts per platform: " +
                "a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["SwampSettlement"] = cfg.Bind(Section, "SwampSettlement", 2, Admin(
                "P-VAMP-54: archers on the watch platforms of the Swamp settlement (two posts per platform: " +
                "a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["MountainSettlement"] = cfg.Bind(Section, "MountainSettlement", 2, Admin(
                "P-VAMP-54: archers on the watch platforms of the Mountain settlement (two posts per platform: " +
                "a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["MistlandsSettlement"] = cfg.Bind(Section, "MistlandsSettlement", 2, Admin(
                "P-VAMP-54: archers on the watch platforms of the Mistlands settlement (two posts per platform: " +
                "a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            // The three town layouts default to 4 archers, the settlements to 2. All share the 0
            // to 8 range, where 0 means no archers.
            Counts["TownHamlet"] = cfg.Bind(Section, "TownHamlet", 4, Admin(
                "P-VAMP-54: archers on the watch platforms of a Vikings Village hamlet's growth (two posts " +
                "per platform: a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["TownFishing"] = cfg.Bind(Section, "TownFishing", 4, Admin(
                "P-VAMP-54: archers on the watch platforms of a Vikings Village fishing village's growth (two " +
                "posts per platform: a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
            Counts["TownMarket"] = cfg.Bind(Section, "TownMarket", 4, Admin(
                "P-VAMP-54: archers on the watch platforms of a Vikings Village Market town's growth (two " +
                "posts per platform: a medium place has 2 platforms, a town 4; 0 = none).", new AcceptableValueRange<int>(0, 8)));
        }

        internal static bool On => _on?.Value ?? true;
        /// <summary>
        /// Either the configured value or 40 before Bind, passed through ClampRange. The next three
        /// getters follow the same pattern with their own clamp helpers.
        /// </summary>
        internal static float Range => Logic.Village54.Archers54_3.ClampRange(_range?.Value ?? 40f);
        internal static float ShotSeconds => Logic.Village54.Archers54_3.ClampShot(_shot?.Value ?? 3f);
        internal static float Damage => Logic.Village54.Archers54_3.ClampDamage(_damage?.Value ?? 18f);
        internal static float RespawnMinutes => Logic.Village54.Archers54_3.ClampRespawn(_respawn?.Value ?? 20f);
        /// <summary>
        /// Looks the layout up by its config key. If it finds a non-null entry, the result is
        /// ClampCount of that value. Otherwise, whether the layout is unknown or Bind has not run,
        /// the result is DefaultCount(layout). For example, a layout keyed "TownMarket" left at its
        /// default reads 4 through ClampCount.
        /// </summary>
        internal static int CountFor(string layout) =>
            Counts.TryGetValue(Logic.Village54.Archers54_3.ConfigKey(layout), out var e) && e != null
                ? Logic.Village54.Archers54_3.ClampCount(e.Value)
                : Logic.Village54.Archers54_3.DefaultCount(layout);
    }
}
