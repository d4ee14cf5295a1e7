/*
 * Binds the admin-only village-life switches and numbers in one config section and publishes them
 * as a single settings object. Bind must run first. It creates every entry, hooks the config
 * file's SettingChanged event so a change in this section rebuilds the settings, and builds them
 * once at the end. Settings reads each entry into a LifeSettings56_2, falling back to that type's
 * own defaults for any entry that is still null, and returns the Clamped result. Refresh stores
 * that object in VillageLife56_2.Settings, which the life selection reads.
 */
using Jotunn.Configs;
using BepInEx.Configuration;
using ZaltaVel.Logic.Village56;

namespace ZaltaVel.Game.Village56
{
    /// <summary>P-VAMP-56: the village-life switches (admin-only).</summary>
    internal static class Config56_2
    {
        /// <summary>
        /// Every entry is bound under this name, and the change handler compares against it, so
        /// renaming it changes both where the values live and which edits trigger a refresh.
        /// </summary>
        private const string Section = "VillageFill";
        /// <summary>
        /// These stay null until Bind runs; Settings reads a null entry as the matching default.
        /// </summary>
        private static ConfigEntry<bool> _on, _gardens, _fields, _pens, _animals, _stalls, _carts, _piles,
            _wells, _benches, _banners, _lamps, _signposts, _racks, _hives, _decks;
        /// <summary>
        /// Their acceptable ranges are 0 to 0.5 for the share, 30 to 3600 s for the tick and 2 to 4
        /// m for the walk width.
        /// </summary>
        private static ConfigEntry<float> _share, _tick, _walk;

        /// <summary>
        /// Each entry is flagged IsAdminOnly; the range stays null for the switches, so only the
        /// float entries carry an acceptable range.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Until this runs, Settings returns only defaults; it needs the plugin's config file.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _on = cfg.Bind(Section, "Enabled", true, Admin("P-VAMP-56: the wide villages and towns (every walled planned place but the Swamp) get village life on the open ground between plots and streets: fenced gardens and fields, animal pens, market stalls, carts, wood and stone piles, wells, benches, banners, lamp posts, signposts, drying racks and beehives. Built once, when the place's houses stand; off: places built from now on get none."));
            _share = cfg.Bind(Section, "FillShare", 0.2f, Admin("P-VAMP-56: the share of a place's open ground the village life fills (each item counts its own ground and the 1 m path round it). The planned items are kept in order until this share; the Hamlet reaches about 0.21 and the Plains steading 0.27 at most (the layouts' piece cap and the room there).", new AcceptableValueRange<float>(0f, 0.5f)));
            _gardens = cfg.Bind(Section, "Gardens", true, Admin("P-VAMP-56: fenced vegetable gardens (Mistlands: young jotunpuffs and magecaps)."));
            _fields = cfg.Bind(Section, "Fields", true, Admin("P-VAMP-56: fenced fields (Meadows carrots, Black Forest turnips, Plains barley and flax)."));
            _pens = cfg.Bind(Section, "Pens", true, Admin("P-VAMP-56: fenced animal pens with a gate (Meadows and Black Forest hens and boar, Plains a Lox calf and hens, Mountain hens)."));
            _animals = cfg.Bind(Section, "Animals", true, Admin("P-VAMP-56: tame animals in the pens (they never breed or grow; a lost one comes back on the pen look). Off: empty pens."));
            _stalls = cfg.Bind(Section, "Stalls", true, Admin("P-VAMP-56: market stalls round the centre."));
            _carts = cfg.Bind(Section, "Carts", true, Admin("P-VAMP-56: carts by the streets (vanilla carts)."));
            _piles = cfg.Bind(Section, "Piles", true, Admin("P-VAMP-56: wood stacks and stone piles."));
            _wells = cfg.Bind(Section, "Wells", true, Admin("P-VAMP-56: wells (a stone curb with a beam on two posts)."));
            _benches = cfg.Bind(Section, "Benches", true, Admin("P-VAMP-56: benches."));
            _banners = cfg.Bind(Section, "Banners", true, Admin("P-VAMP-56: banners on posts."));
            _lamps = cfg.Bind(Section, "Lamps", true, Admin("P-VAMP-56: lamp posts (the biome's village light)."));
            _signposts = cfg.Bind(Section, "Signposts", true, Admin("P-VAMP-56: signposts by the streets."));
            _racks = cfg.Bind(Section, "DryingRacks", true, Admin("P-VAMP-56: drying racks (the vanilla spit rack; a network object)."));
            _hives = cfg.Bind(Section, "Beehives", true, Admin("P-VAMP-56: beehives in the Meadows, Black Forest and Plains (network objects)."));
            _tick = cfg.Bind(Section, "AnimalTickSeconds", 300f, Admin("P-VAMP-56: seconds between a place's pen looks when a player is within 300 m (10x slower to 1.5 km, none farther: [VillageLife]); each look brings back one lost animal per pen.", new AcceptableValueRange<float>(30f, 3600f)));
            _decks = cfg.Bind(Section, "SwampDecks", true, Admin("P-VAMP-58: the Swamp settlement's village life on its raised walkway decks: benches, barrels, drying racks, crates and lanterns, at the decks' edges (with the Benches, DryingRacks and Lamps switches too). Off: none."));
            _walk = cfg.Bind(Section, "SwampWalkWidth", 2f, Admin("P-VAMP-58: the clear walking width (m) every Swamp walkway keeps beside its deck life: an item that would leave less is left out. Items are planned only where 2 m or more stays clear (the 2 m lanes get none; on the 4 m main walkways 3.1 m or more stays clear); a higher value leaves out more.", new AcceptableValueRange<float>(2f, 4f)));
            // The event fires for a change anywhere in the file. The null-conditional chain
            // ignores events without a setting, and the section check skips other sections, so an
            // edit under "CaravanRaidLoot" leaves village life untouched.
            cfg.SettingChanged += (s, e) => { if (e?.ChangedSetting?.Definition?.Section == Section) Refresh(); };
            // Publishes the bound values once, so readers see them before any change occurs.
            Refresh();
        }

        /// <summary>
        /// Replaces the shared object whole rather than editing it field by field, so code still
        /// holding the previous object keeps one consistent set.
        /// </summary>
        internal static void Refresh() => VillageLife56_2.Settings = Settings();

        internal static LifeSettings56_2 Settings()
        {
            // d is a fresh default instance; each field takes d's value when its entry is null.
            // Before Bind, for example, every field comes from d, and the result still passes
            // through Clamped.
            var d = new LifeSettings56_2();
            return new LifeSettings56_2
            {
                Enabled = _on?.Value ?? d.Enabled,
                FillShare = _share?.Value ?? d.FillShare,
                Gardens = _gardens?.Value ?? d.Gardens,
                Fields = _fields?.Value ?? d.Fields,
                Pens = _pens?.Value ?? d.Pens,
                Animals = _animals?.Value ?? d.Animals,
                Stalls = _stalls?.Value ?? d.Stalls,
                Carts = _carts?.Value ?? d.Carts,
                Piles = _piles?.Value ?? d.Piles,
                Wells = _wells?.Value ?? d.Wells,
                Benches = _benches?.Value ?? d.Benches,
                Banners = _banners?.Value ?? d.Banners,
                Lamps = _lamps?.Value ?? d.Lamps,
                Signposts = _signposts?.Value ?? d.Signposts,
                DryingRacks = _racks?.Value ?? d.DryingRacks,
                Beehives = _hives?.Value ?? d.Beehives,
                AnimalTickSeconds = _tick?.Value ?? d.AnimalTickSeconds,
                SwampDecks = _decks?.Value ?? d.SwampDecks,
                SwampWalkWidth = _walk?.Value ?? d.SwampWalkWidth,
            }.Clamped();
        }
    }
}
