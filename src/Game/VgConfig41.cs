/*
 * Declares the village-site settings in the VillageSites section of a BepInEx config file, each
 * tagged admin-only by one shared helper. Bind must run once before the entries hold values; until
 * then every field is null. CountFor turns a site definition into its per-world count. It matches
 * the definition's Location key to one of the four count entries. It falls back to the
 * definition's own DefaultCount when that entry is unbound or the key matches none of the four.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-41 1.1: the village sites settings: the per-world counts, the
    /// distances, the margin, the map pin radius, the build range. All
    /// admin-only.
    /// </summary>
    internal static class VgConfig41
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AddBountyBoard;
        /// <summary>
        /// Each count is limited to 0 through 50 by its AcceptableValueRange, and CountFor reads it
        /// by the location key it is matched to.
        /// </summary>
        internal static ConfigEntry<int> HamletsMeadows;
        internal static ConfigEntry<int> HamletsForest;
        internal static ConfigEntry<int> FishingVillages;
        internal static ConfigEntry<int> MarketTowns;
        internal static ConfigEntry<float> CentreMin;
        internal static ConfigEntry<float> BetweenMin;
        internal static ConfigEntry<float> BossLairMin;
        internal static ConfigEntry<float> OverlapMargin;
        internal static ConfigEntry<float> PinRadius;
        internal static ConfigEntry<float> BuildRange;

        /// <summary>
        /// Builds the description every entry here uses: the text, an optional range (null leaves
        /// the value unchecked) and a ConfigurationManagerAttributes marked IsAdminOnly.
        /// </summary>
        private static ConfigDescription Admin(string text,
            AcceptableValueBase range = null)
            => new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds every entry under VillageSites; BepInEx loads a value already saved under the same
        /// section and key, otherwise it writes the default. Values outside an entry's
        /// AcceptableValueRange are clamped to that range.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("VillageSites", "Enabled", true, Admin(
                "P-VAMP-41: new worlds get Vikings Village villages (Hamlets, Fishing villages, Market towns) that Blóðætt builds when a player first comes near. Needs Vikings Village. Read when the world is generated."));
            HamletsMeadows = cfg.Bind("VillageSites", "MeadowsHamlets", 4, Admin(
                "P-VAMP-41 1.1: Hamlets in the Meadows per world.",
                new AcceptableValueRange<int>(0, 50)));
            HamletsForest = cfg.Bind("VillageSites", "BlackForestHamlets", 3, Admin(
                "P-VAMP-41 1.1: Hamlets in the Black Forest per world.",
                new AcceptableValueRange<int>(0, 50)));
            FishingVillages = cfg.Bind("VillageSites", "FishingVillages", 3, Admin(
                "P-VAMP-41 1.1: Fishing villages on the Meadows and Black Forest shores per world.",
                new AcceptableValueRange<int>(0, 50)));
            MarketTowns = cfg.Bind("VillageSites", "MarketTowns", 3, Admin(
                "P-VAMP-41 1.1: Market towns in the Plains per world.",
                new AcceptableValueRange<int>(0, 50)));
            // Field names differ from the stored keys (CentreMin is saved as
            // MinDistanceFromCentre, PinRadius as MapPinRadius). BepInEx finds saved values by
            // section and key, so renaming a key string leaves a value saved under the old key
            // unread.
            CentreMin = cfg.Bind("VillageSites", "MinDistanceFromCentre", 300f, Admin(
                "P-VAMP-41 1.1: no village closer than this to the world centre (metres).",
                new AcceptableValueRange<float>(0f, 5000f)));
            // The lower bound of 100 keeps the spacing between villages at 100 metres or more,
            // even when the other distances are set to 0.
            BetweenMin = cfg.Bind("VillageSites", "MinDistanceBetween", 600f, Admin(
                "P-VAMP-41 1.1: no two villages closer than this (metres).",
                new AcceptableValueRange<float>(100f, 5000f)));
            BossLairMin = cfg.Bind("VillageSites", "MinDistanceFromBosses", 300f, Admin(
                "P-VAMP-41 1.1: no village closer than this to a boss altar or a Blóðætt lair (metres; checked before it is built).",
                new AcceptableValueRange<float>(0f, 5000f)));
            OverlapMargin = cfg.Bind("VillageSites", "OverlapMargin", 20f, Admin(
                "P-VAMP-41 2.1: free ground kept between a village and any other location (metres, on top of both radii).",
                new AcceptableValueRange<float>(0f, 500f)));
            PinRadius = cfg.Bind("VillageSites", "MapPinRadius", 100f, Admin(
                "P-VAMP-41 1.5: a built village gets a map pin once a player comes this close (metres).",
                new AcceptableValueRange<float>(10f, 1000f)));
            BuildRange = cfg.Bind("VillageSites", "BuildRange", 200f, Admin(
                "P-VAMP-41 1.2: the server orders a build only from a player this close to the site (metres).",
                new AcceptableValueRange<float>(50f, 1000f)));
            AddBountyBoard = cfg.Bind("VillageSites", "AddBountyBoard", true, Admin(
                "P-VAMP-41 1.3: a generated village also gets Blóðætt's Bounty board next to its notice board."));
        }

        /// <summary>The count setting for one type (0 disables it).</summary>
        internal static int CountFor(VillageSiteDef d)
        {
            // Matches on the exact Location string, so a definition whose Location is spelt
            // differently from these four cases always gets its DefaultCount and no setting
            // changes it.
            switch (d.Location)
            {
                case "VG_VillageSite_HamletMeadows":
                    // The null check covers a read before Bind: with HamletsMeadows still null a
                    // HamletMeadows definition returns its DefaultCount. After Bind it returns the
                    // bound value, 4 unless changed, and a configured 0 wins over the default.
                    return HamletsMeadows?.Value ?? d.DefaultCount;
                case "VG_VillageSite_HamletForest":
                    return HamletsForest?.Value ?? d.DefaultCount;
                case "VG_VillageSite_Fishing":
                    return FishingVillages?.Value ?? d.DefaultCount;
                case "VG_VillageSite_Market":
                    return MarketTowns?.Value ?? d.DefaultCount;
                default:
                    return d.DefaultCount;
            }
        }
    }
}
