/*
 * Declares the [Settlements] config entries and binds them on a BepInEx ConfigFile in Init, which
 * must run before any field is read, because each field stays null until then. Each Bind returns
 * the value already stored in the .cfg file when there is one, and the given default otherwise; an
 * attached range clamps anything outside it. Admin builds the shared description and tags the
 * entry admin-only. The local functions Count and Distance build the per-kind world counts,
 * distances and spacings, each kind with one fixed range. The two chatter entries skip Admin, so
 * they carry no admin-only tag.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Settlements
{
    /// <summary>
    /// The [Settlements] settings: the switch, the standing rules, the party and the world counts.
    /// Bound by SettlementsModule43.Install before the install decision, so every entry exists
    /// even while the module stays off. The counts and distances are read at location
    /// registration and by vg world check.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Every Bind below uses this section name. Changing it moves every key, so values already
        /// written under the old section no longer reach these entries.
        /// </summary>
        internal const string Section = "Settlements";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ReputationEnabled;
        internal static ConfigEntry<int> MaxPartySize;
        internal static ConfigEntry<float> SettlementRadius;
        internal static ConfigEntry<int> RecruitCostCoins;
        internal static ConfigEntry<int> DonationCostCoins;
        internal static ConfigEntry<int> DonationReputation;
        internal static ConfigEntry<float> AbductionChance;
        internal static ConfigEntry<int> AbductionDeadlineDays;
        internal static ConfigEntry<bool> ChatterEnabled;
        internal static ConfigEntry<float> ChatterInterval;
        internal static ConfigEntry<int> MeadowsVillages, ForestOutposts, PlainsSteadings, ClanlessCamps;
        internal static ConfigEntry<float> MeadowsVillageMinDistance, ForestOutpostMinDistance,
            PlainsSteadingMinDistance, ClanlessCampMinDistance;
        internal static ConfigEntry<float> MeadowsVillageSpacing, ForestOutpostSpacing,
            PlainsSteadingSpacing, ClanlessCampSpacing;

        /// <summary>
        /// Every entry is admin-only; a null range leaves the value unchecked.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            // The ConfigurationManagerAttributes object is passed as the description's tag, so the
            // admin-only flag stays with the entry for whatever reads its tags. The range goes to
            // BepInEx, which clamps values into it.
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Enabled", true, Admin(
                "Settlements: peopled villages, outposts, steadings and clanless camps with their settlers. "
                + "False = no settlement prefabs, locations, patches or RPCs."));
            ReputationEnabled = cfg.Bind(Section, "ReputationEnabled", true, Admin(
                "Settlements keep a standing with each player: hits and kills lower it, jobs and gifts raise it."));
            // The range clamps values outside 0–20, so a file value of 25 reads back as 20, and 0
            // is accepted. The default comes from Settlements43Rules, not a literal.
            MaxPartySize = cfg.Bind(Section, "MaxPartySize", Settlements43Rules.DefaultMaxPartySize, Admin(
                "How many settlers may follow one player at a time.", new AcceptableValueRange<int>(0, 20)));
            // The default is taken from SettlementServer43.VillageRadius. A file value of 10 reads
            // back as 16, and 250 reads back as 200.
            SettlementRadius = cfg.Bind(Section, "SettlementRadius", SettlementServer43.VillageRadius, Admin(
                "How far a settlement's grounds reach from its heart, metres.", new AcceptableValueRange<float>(16f, 200f)));
            RecruitCostCoins = cfg.Bind(Section, "RecruitCostCoins", 50, Admin(
                "Coins a settler asks to join a party.", new AcceptableValueRange<int>(0, 10000)));
            DonationCostCoins = cfg.Bind(Section, "DonationCostCoins", 100, Admin(
                "Coins one gift to a settlement costs.", new AcceptableValueRange<int>(0, 10000)));
            DonationReputation = cfg.Bind(Section, "DonationReputation", 5, Admin(
                "Standing one gift to a settlement brings.", new AcceptableValueRange<int>(0, 100)));
            // A fraction rather than a percentage: the range keeps it within 0–1, so a file value
            // of 1.5 reads back as 1.
            AbductionChance = cfg.Bind(Section, "AbductionChance", 0.25f, Admin(
                "Chance that a raid from a clanless camp carries a settler off. 0 = never.",
                new AcceptableValueRange<float>(0f, 1f)));
            AbductionDeadlineDays = cfg.Bind(Section, "AbductionDeadlineDays", 3, Admin(
                "Days a captive waits at the camp before it is lost.", new AcceptableValueRange<int>(0, 100)));
            // This entry is bound with a plain string instead of Admin, so unlike the entries
            // above it has no admin-only tag and no range.
            ChatterEnabled = cfg.Bind(Section, "ChatterEnabled", true,
                "Settlers near you now and then say a line.");
            // This entry has a range but no admin-only tag, because it uses a bare
            // ConfigDescription. A file value of 2 reads back as 5 seconds.
            ChatterInterval = cfg.Bind(Section, "ChatterInterval", 30f, new ConfigDescription(
                "Seconds between a settler's lines.", new AcceptableValueRange<float>(5f, 600f)));
            // Counts, the least distance from the world centre and the spacing between two of a
            // kind; the defaults are the ones vg world check assumes.
            MeadowsVillages = Count("MeadowsVillages", Settlements43Rules.DefaultMeadowsVillages, "Meadows villages");
            MeadowsVillageMinDistance = Distance("MeadowsVillageMinDistance", 700f, "A Meadows village's least distance from the world centre");
            MeadowsVillageSpacing = Distance("MeadowsVillageSpacing", 900f, "The least distance between two Meadows villages");
            ForestOutposts = Count("ForestOutposts", Settlements43Rules.DefaultForestOutposts, "Black Forest outposts");
            ForestOutpostMinDistance = Distance("ForestOutpostMinDistance", 600f, "A Black Forest outpost's least distance from the world centre");
            ForestOutpostSpacing = Distance("ForestOutpostSpacing", 600f, "The least distance between two Black Forest outposts");
            PlainsSteadings = Count("PlainsSteadings", Settlements43Rules.DefaultPlainsSteadings, "Plains steadings");
            PlainsSteadingMinDistance = Distance("PlainsSteadingMinDistance", 1500f, "A Plains steading's least distance from the world centre");
            PlainsSteadingSpacing = Distance("PlainsSteadingSpacing", 800f, "The least distance between two Plains steadings");
            ClanlessCamps = Count("ClanlessCamps", Settlements43Rules.DefaultClanlessCamps, "Clanless camps");
            ClanlessCampMinDistance = Distance("ClanlessCampMinDistance", 900f, "A clanless camp's least distance from the world centre");
            ClanlessCampSpacing = Distance("ClanlessCampSpacing", 700f, "The least distance between two clanless camps");

            // A local function that captures cfg; C# allows the calls above it. Every count shares
            // the range 0–500, so 600 reads back as 500. The caller's text gets the suffix " per
            // world (new worlds only). 0 = none.", turning "Clanless camps" into that full
            // description.
            ConfigEntry<int> Count(string key, int value, string what)
            {
                return cfg.Bind(Section, key, value, Admin(what + " per world (new worlds only). 0 = none.",
                    new AcceptableValueRange<int>(0, 500)));
            }

            // Every least distance and spacing shares the range 0–10000 metres, so a file value of
            // 12000 reads back as 10000. The caller's text ends with ", metres (new worlds
            // only).".
            ConfigEntry<float> Distance(string key, float value, string what)
            {
                return cfg.Bind(Section, key, value, Admin(what + ", metres (new worlds only).",
                    new AcceptableValueRange<float>(0f, 10000f)));
            }
        }
    }
}
