/*
 * Binds the production-chain section and turns it into one ChainSettings54_5 object. Apply fills
 * that object with the switch, cycle time and store cap, a parsed chain list per biome and a chain
 * cap per settlement kind. It then clamps the object and publishes it both here and on
 * Workshops54_5. Apply runs once at the end of Bind and again after any change to a setting in
 * this section, so readers of either Settings pick up edits. Before Bind, Settings holds
 * ChainSettings54_5.Defaults.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game.Village54
{
    /// <summary>
    /// P-VAMP-54: production chains' config (the [ProductionChains] section). Per-biome chain
    /// lists and per-kind chain caps.
    /// </summary>
    internal static class Config54_5
    {
        /// <summary>
        /// Apply is triggered only for changed settings whose section equals this string.
        /// </summary>
        private const string Section = "ProductionChains";

        /// <summary>
        /// Null until Bind runs, which is why Apply and its helpers check each entry before reading
        /// it.
        /// </summary>
        private static ConfigEntry<bool> _on;
        private static ConfigEntry<float> _cycle;
        private static ConfigEntry<float> _cap;
        private static ConfigEntry<string> _meadows;
        private static ConfigEntry<string> _forest;
        private static ConfigEntry<string> _swamp;
        private static ConfigEntry<string> _mountain;
        private static ConfigEntry<string> _plains;
        private static ConfigEntry<string> _mist;
        private static ConfigEntry<int> _village;
        private static ConfigEntry<int> _outpost;
        private static ConfigEntry<int> _steading;
        private static ConfigEntry<int> _swampS;
        private static ConfigEntry<int> _mountainS;
        private static ConfigEntry<int> _mistS;
        private static ConfigEntry<int> _camp;
        private static ConfigEntry<int> _town;
        private static ConfigEntry<int> _market;

        /// <summary>
        /// Starts as Defaults, so code reading it before Bind still gets a usable object. Apply
        /// replaces it with its clamped result, and a reference taken earlier keeps the values it
        /// had then.
        /// </summary>
        internal static Logic.Village54.ChainSettings54_5 Settings { get; private set; } =
            Logic.Village54.ChainSettings54_5.Defaults;

        /// <summary>
        /// Marks every chain entry admin-only. A null range attaches no acceptable-value limit.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// All entries must be bound before the Apply call at the end. Otherwise Lists and Cap
        /// would skip them and the published settings would lack those biomes and kinds.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind(Section, "Enabled", true, Admin(
                "P-VAMP-54: settlements run production chains in their workshops (charcoal kiln and " +
                "smelter, windmill and bakery, meadery, smokehouse, tannery). Their outputs go into the " +
                "settlement's food and mead stores and its trader's stock. Off: the workshops still " +
                "stand but make nothing."));
            _cycle = cfg.Bind(Section, "CycleSeconds", 300f, Admin(
                "P-VAMP-54: seconds between two production cycles of a workshop while a player is " +
                "within 300 m (ten times longer up to 1500 m, none farther: [VillageLife]).",
                new AcceptableValueRange<float>(30f, 7200f)));
            _cap = cfg.Bind(Section, "StoreCap", 60f, Admin(
                "P-VAMP-54: a chain stops (and idles) once its settlement's food or mead store holds " +
                "this many units.", new AcceptableValueRange<float>(0f, 10000f)));
            // A comma-separated list whose order matters; ChainSettings54_5.ParseList turns it
            // into the biome's chain list. Each of the six biome strings below goes through the
            // same parser.
            _meadows = cfg.Bind(Section, "Meadows", "bakery,meadery,smokehouse,tannery", Admin(
                "P-VAMP-54: the chains Meadows settlements run, first first (kiln, bakery, meadery, " +
                "smokehouse, tannery). The shipped villages have a workshop plot for each default " +
                "chain; a chain left out here makes its plot an ordinary workshop. Adding one needs a " +
                "free workshop plot with room (10 x 8 m)."));
            _forest = cfg.Bind(Section, "BlackForest", "kiln,meadery,smokehouse,tannery", Admin(
                "P-VAMP-54: the chains Black Forest settlements run, first first."));
            _swamp = cfg.Bind(Section, "Swamp", "smokehouse,tannery,kiln", Admin(
                "P-VAMP-54: the chains Swamp settlements run, first first."));
            _mountain = cfg.Bind(Section, "Mountain", "kiln,smokehouse,tannery", Admin(
                "P-VAMP-54: the chains Mountain settlements run, first first."));
            _plains = cfg.Bind(Section, "Plains", "bakery,kiln,meadery,smokehouse,tannery", Admin(
                "P-VAMP-54: the chains Plains settlements run, first first."));
            _mist = cfg.Bind(Section, "Mistlands", "meadery,smokehouse,kiln", Admin(
                "P-VAMP-54: the chains Mistlands settlements run, first first."));
            // Each per-kind cap allows 0 to 10. A camp defaults to 0, so its chain list is never
            // used unless the cap is raised.
            _village = cfg.Bind(Section, "MaxInVsVillage", 5, Admin(
                "P-VAMP-54: most chains in a Viking Settlements village (one per workshop plot).",
                new AcceptableValueRange<int>(0, 10)));
            _outpost = cfg.Bind(Section, "MaxInOutpost", 1, Admin(
                "P-VAMP-54: most chains in an outpost.", new AcceptableValueRange<int>(0, 10)));
            _steading = cfg.Bind(Section, "MaxInSteading", 5, Admin(
                "P-VAMP-54: most chains in a steading.", new AcceptableValueRange<int>(0, 10)));
            _swampS = cfg.Bind(Section, "MaxInSwampSettlement", 5, Admin(
                "P-VAMP-54: most chains in the Swamp settlement.", new AcceptableValueRange<int>(0, 10)));
            _mountainS = cfg.Bind(Section, "MaxInMountainSettlement", 5, Admin(
                "P-VAMP-54: most chains in the Mountain settlement.", new AcceptableValueRange<int>(0, 10)));
            _mistS = cfg.Bind(Section, "MaxInMistlandsSettlement", 5, Admin(
                "P-VAMP-54: most chains in the Mistlands settlement.", new AcceptableValueRange<int>(0, 10)));
            _camp = cfg.Bind(Section, "MaxInCamp", 0, Admin(
                "P-VAMP-54: most chains in a Bloodreaver camp.", new AcceptableValueRange<int>(0, 10)));
            _town = cfg.Bind(Section, "MaxInVvTown", 2, Admin(
                "P-VAMP-54, P-VAMP-55: most chains in a Vikings Village town's growth (one per " +
                "workshop plot; the town's own Blóðætt heart holds its stores: [VikingsVillageTownLife]).",
                new AcceptableValueRange<int>(0, 10)));
            _market = cfg.Bind(Section, "MaxInMarketTown", 3, Admin(
                "P-VAMP-54, P-VAMP-55: most chains in a Market town's growth.",
                new AcceptableValueRange<int>(0, 10)));
            // Publishes the bound values right away, so Settings and Workshops54_5.Settings stop
            // holding Defaults once Bind returns.
            Apply();
            // SettingChanged fires for a change to any entry in the whole config file. The section
            // test keeps changes in other sections from rebuilding the chain settings.
            cfg.SettingChanged += (s, e) =>
            {
                // If the event args, the changed setting or its definition is null, the chain
                // leaves the comparison false, and nothing is rebuilt.
                if (e?.ChangedSetting?.Definition?.Section == Section)
                {
                    Apply();
                }
            };
        }

        /// <summary>
        /// Rebuilds the whole object from the current entries each time rather than editing the
        /// published one, then swaps both references to the new result.
        /// </summary>
        private static void Apply()
        {
            // The fallbacks match the Bind defaults: enabled, 300 s per cycle and a store cap of
            // 60 units.
            var s = new Logic.Village54.ChainSettings54_5
            {
                Enabled = _on?.Value ?? true,
                CycleSeconds = _cycle?.Value ?? 300f,
                StoreCap = _cap?.Value ?? 60f
            };
            // One call per biome. An unbound entry leaves that biome's map entry as the new object
            // has it.
            Lists(s, Logic.Build.VillageBiome51.Meadows, _meadows);
            Lists(s, Logic.Build.VillageBiome51.BlackForest, _forest);
            Lists(s, Logic.Build.VillageBiome51.Swamp, _swamp);
            Lists(s, Logic.Build.VillageBiome51.Mountain, _mountain);
            Lists(s, Logic.Build.VillageBiome51.Plains, _plains);
            Lists(s, Logic.Build.VillageBiome51.Mistlands, _mist);
            // One cap per settlement kind, stored exactly as set. Keeping caps within bounds is
            // left to Clamped on the next lines.
            Cap(s, Logic.Build.VillageKind51.VsVillage, _village);
            Cap(s, Logic.Build.VillageKind51.Outpost, _outpost);
            Cap(s, Logic.Build.VillageKind51.Steading, _steading);
            Cap(s, Logic.Build.VillageKind51.SwampSettlement, _swampS);
            Cap(s, Logic.Build.VillageKind51.MountainSettlement, _mountainS);
            Cap(s, Logic.Build.VillageKind51.MistlandsSettlement, _mistS);
            Cap(s, Logic.Build.VillageKind51.Camp, _camp);
            Cap(s, Logic.Build.VillageKind51.VvTown, _town);
            Cap(s, Logic.Build.VillageKind51.MarketTown, _market);
            // The clamped object is what both readers get. Workshops54_5.Settings is set from the
            // same property, so the two hold the same result.
            Settings = s.Clamped();
            Logic.Village54.Workshops54_5.Settings = Settings;
        }

        /// <summary>
        /// Parses only a bound entry. Indexer assignment overwrites any list the new object already
        /// had for that biome.
        /// </summary>
        private static void Lists(Logic.Village54.ChainSettings54_5 s,
            Logic.Build.VillageBiome51 b, ConfigEntry<string> e)
        {
            if (e != null)
            {
                s.Biomes[b] = Logic.Village54.ChainSettings54_5.ParseList(e.Value);
            }
        }

        /// <summary>
        /// Copies the raw integer into the kind's slot, overwriting any earlier value. Clamped in
        /// Apply is the only bounding applied afterwards.
        /// </summary>
        private static void Cap(Logic.Village54.ChainSettings54_5 s,
            Logic.Build.VillageKind51 k, ConfigEntry<int> e)
        {
            if (e != null)
            {
                s.Kinds[k] = e.Value;
            }
        }
    }
}
