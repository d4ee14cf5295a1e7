/*
 * Binds the admin-only settings of the underground city, its forge, ore piles, break-ins and
 * guards into the "Nidavellir" config section, split over three classes. Each Bind call creates
 * its class's entries, and the read properties after it return each entry's value or, while the
 * entry is still null before Bind, the same default that Bind gives. Two reads pass through other
 * rules: Pickaxes and Crafting go through Bonus100.Levels, and the gate band goes through
 * HomeTowns60.ClampBand. All three classes write to one section, so their keys must stay distinct.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.HomeTowns60;
using ZaltaVel.Logic.Nidavellir100;

namespace ZaltaVel.Game.Nidavellir100
{
    // P-VAMP-100: Nidavellir underground - Server and Client (the mod's settings, all admin-only).
    internal static class Config100
    {
        internal static ConfigEntry<bool> Underground;
        /// <summary>
        /// The gate distances are read only through Band, never one at a time.
        /// </summary>
        internal static ConfigEntry<float> GateMin, GateMax, CheckSeconds, GraceSeconds;
        internal static ConfigEntry<int> StandingToEnter;
        /// <summary>
        /// These two have no null-safe property below, so a reader must handle a null entry before
        /// Bind.
        /// </summary>
        internal static ConfigEntry<string> ColdEnvironment, MildEnvironment;
        internal static ConfigEntry<int> LakeFish;
        internal static ConfigEntry<float> LakeFishSeconds, TownBoatSeconds;
        internal static ConfigEntry<int> DvergarPricePercent, OutsiderPricePercent;
        internal static ConfigEntry<int> BonusPickaxes, BonusCrafting;
        /// <summary>
        /// A null range puts no bound on the value. IsAdminOnly is only the configuration-manager
        /// flag set on each entry.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Each default here must stay equal to the fallback in the matching property below, or
        /// values would change once Bind has run.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Underground = cfg.Bind("Nidavellir", "Underground", true, Admin(
                "P-VAMP-100: new worlds get Nidavellir under the mountain: the Great Gate in a mountainside next to the Black Forest and the city 4,000 m up behind it. "
                + "Old worlds keep their old Nidavellir town either way. Read when a world's locations are made. New worlds only."));
            GateMin = cfg.Bind("Nidavellir", "GateMinDistance", 600f,
                Admin("P-VAMP-100: the Great Gate is no nearer than this to the world centre (metres). New worlds only.", new AcceptableValueRange<float>(200f, 5000f)));
            // Both distances have the same separate range of 200-5000, so as stored GateMax can be
            // below GateMin. Band does not use them raw but hands both to HomeTowns60.ClampBand.
            GateMax = cfg.Bind("Nidavellir", "GateMaxDistance", 3000f,
                Admin("P-VAMP-100: the Great Gate is no farther than this from the world centre (metres; at least GateMinDistance + 200). New worlds only.", new AcceptableValueRange<float>(200f, 5000f)));
            // Range -100 to 100, default 20.
            StandingToEnter = cfg.Bind("Nidavellir", "StandingToEnter", 20,
                Admin("P-VAMP-100 (N11 A): the standing with Nidavellir a player who is not a Dvergar needs to pass the Great Gate (20 = Friendly). Dvergar always pass. Draft number.", new AcceptableValueRange<int>(-100, 100)));
            CheckSeconds = cfg.Bind("Nidavellir", "CheckSeconds", 3f, Admin("P-VAMP-100 (N12 A): how often the server looks for players inside the city without leave (seconds).", new AcceptableValueRange<float>(1f, 30f)));
            GraceSeconds = cfg.Bind("Nidavellir", "GraceSeconds", 5f,
                Admin("P-VAMP-100 (N12 A): a player without leave is walked out of the city after this long inside (seconds).", new AcceptableValueRange<float>(0f, 60f)));
            // An empty string is the default for both weathers.
            ColdEnvironment = cfg.Bind("Nidavellir", "ColdEnvironment", "",
                Admin("P-VAMP-100 (N6 A): the weather inside the cold levels (gate hall, mines). Empty = the frost cave's own inside weather (read from MountainCave02 at start-up)."));
            MildEnvironment = cfg.Bind("Nidavellir", "MildEnvironment", "",
                Admin("P-VAMP-100 (N6 A): the weather inside the levels without cold (market, Hall of Ancestors, living halls, lake, forge-deep). Empty = the Dvergr mine's own inside weather (read from Mistlands_DvergrTownEntrance1 at start-up)."));
            LakeFish = cfg.Bind("Nidavellir", "LakeFish", 6,
                Admin("P-VAMP-100 (N19 A): how many cave fish (Fish4_cave) the server keeps in the Dark Lake while someone is in the city. 0 = none. Draft number.", new AcceptableValueRange<int>(0, 20)));
            LakeFishSeconds = cfg.Bind("Nidavellir", "LakeFishSeconds", 120f,
                Admin("P-VAMP-100 (N19 A): at most one new cave fish this often (seconds) until the lake has LakeFish again. Draft number.", new AcceptableValueRange<float>(10f, 3600f)));
            TownBoatSeconds = cfg.Bind("Nidavellir", "TownBoatSeconds", 300f,
                Admin("P-VAMP-100 (N19 A): when the town boat (the one shared Karve at the Dark Lake) is gone, a new one lies at the pier after this long (seconds). Draft number.", new AcceptableValueRange<float>(10f, 3600f)));
            // A signed percent on the normal price: -10 means 10 % less and 10 means 10 % more.
            // Range -50 to 100, so a price is never halved below half.
            DvergarPricePercent = cfg.Bind("Nidavellir", "DvergarPricePercent", -10,
                Admin("P-VAMP-100 (N24 A): what a Dvergar pays at Nidavellir's trader (any trader inside the city), in percent more or less than the normal price. -10 = 10 % less. Draft number.", new AcceptableValueRange<int>(-50, 100)));
            OutsiderPricePercent = cfg.Bind("Nidavellir", "OutsiderPricePercent", 10,
                Admin("P-VAMP-100 (N24 A): what anyone who is not a Dvergar pays at Nidavellir's trader, in percent more or less than the normal price. 10 = 10 % more. Draft number.", new AcceptableValueRange<int>(-50, 100)));
            // 0 is allowed and means no extra levels. The value is also passed through
            // Bonus100.Levels when read.
            BonusPickaxes = cfg.Bind("Nidavellir", "BonusPickaxes", 10,
                Admin("P-VAMP-100 (N25 A, N26 A): extra Pickaxes skill levels for a Dvergar (mortal or vampire) while inside the city (a status effect with an icon). 0 = none. Draft number.", new AcceptableValueRange<int>(0, 50)));
            BonusCrafting = cfg.Bind("Nidavellir", "BonusCrafting", 10,
                Admin("P-VAMP-100 (N25 A, N26 A): extra Crafting skill levels for a Dvergar (mortal or vampire) while inside the city (the same status effect). 0 = none. Draft number.", new AcceptableValueRange<int>(0, 50)));
        }

        /// <summary>
        /// Before Bind every fallback here equals its Bind default. For example, UndergroundOn is
        /// true and Standing is 20.
        /// </summary>
        internal static bool UndergroundOn => Underground?.Value ?? true;
        internal static int Standing => StandingToEnter?.Value ?? 20;
        internal static float Check => CheckSeconds?.Value ?? 3f;
        internal static float Grace => GraceSeconds?.Value ?? 5f;
        internal static int Fish => LakeFish?.Value ?? 6;
        internal static float FishSeconds => LakeFishSeconds?.Value ?? 120f;
        internal static float BoatDelay => TownBoatSeconds?.Value ?? 300f;
        internal static int DvergarPrice => DvergarPricePercent?.Value ?? -10;
        internal static int OutsiderPrice => OutsiderPricePercent?.Value ?? 10;
        /// <summary>
        /// The raw or default level count goes through Bonus100.Levels before Tick compares it with
        /// the active effect.
        /// </summary>
        internal static int Pickaxes => Bonus100.Levels(BonusPickaxes?.Value ?? 10);
        internal static int Crafting => Bonus100.Levels(BonusCrafting?.Value ?? 10);

        /// <summary>
        /// Falls back to 600 and 3000 before Bind, and the returned pair is what ClampBand makes of
        /// the two values.
        /// </summary>
        internal static void Band(out float min, out float max)
        {
            HomeTowns60.ClampBand(GateMin?.Value ?? 600f, GateMax?.Value ?? 3000f, out min, out max);
        }
    }

    // P-VAMP-100: Nidavellir underground - Server and Client: the forge and the ore-pile config (admin-only).
    internal static class Config100Forge
    {
        /// <summary>
        /// The forge rates are per in-game day. Tools allow at most 10, the bars at most 100.
        /// </summary>
        internal static ConfigEntry<int> ForgeIronPerDay, ForgeBlackMetalPerDay, ForgeToolsPerDay;
        internal static ConfigEntry<int> OreRefillDays, BreakInEveryDays, MineBringIronScrap, MineBringBlackMarble, MineClearBloodreavers;
        internal static ConfigEntry<float> BreakInMinutes;

        /// <summary>
        /// The same helper as Config100's, repeated here because it is private there.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Binds into the same "Nidavellir" section as Config100, so none of these keys may repeat
        /// one of its keys.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            ForgeIronPerDay = cfg.Bind("Nidavellir", "ForgeIronPerDay", 10,
                Admin("P-VAMP-100 (N17 A): Iron bars Nidavellir's forge-heart makes per in-game day into the town's stores; its trader sells them. Far from every player the forge works slower (a tenth beyond 300 m) or stops (beyond 1,500 m). Draft number.",
                    new AcceptableValueRange<int>(0, 100)));
            ForgeBlackMetalPerDay = cfg.Bind("Nidavellir", "ForgeBlackMetalPerDay", 4,
                Admin("P-VAMP-100 (N17 A): Black metal bars the forge-heart makes per in-game day (the same way). Draft number.",
                    new AcceptableValueRange<int>(0, 100)));
            ForgeToolsPerDay = cfg.Bind("Nidavellir", "ForgeToolsPerDay", 1,
                Admin("P-VAMP-100 (N17 A): iron tools the forge-heart makes per in-game day (an iron pickaxe and an iron axe in turn). Draft number.",
                    new AcceptableValueRange<int>(0, 10)));
            // The minimum is 1, so a refill period is never zero days.
            OreRefillDays = cfg.Bind("Nidavellir", "OreRefillDays", 3,
                Admin("P-VAMP-100 (N20 A): the ore piles of the Iron Mine (iron scrap) and the Marble Mine (black marble) that were mined away come back every this many in-game days (12 spots in each mine). Draft number.",
                    new AcceptableValueRange<int>(1, 30)));
            // Unlike OreRefillDays, 0 is inside the range here and means no break-ins.
            BreakInEveryDays = cfg.Bind("Nidavellir", "BreakInEveryDays", 3,
                Admin("P-VAMP-100 (N8 A, N10 A): Bloodreavers break into the city through a mine's far end about once in this many in-game days, only while someone is in the city (a roll once a day). 0 = never. The Great Gate is never raided. Draft number.",
                    new AcceptableValueRange<int>(0, 30)));
            // This is the only float in this class. It is measured in real minutes, not in-game
            // days.
            BreakInMinutes = cfg.Bind("Nidavellir", "BreakInMinutes", 20f,
                Admin("P-VAMP-100 (N8 A): a break-in ends after this long (real minutes) when the pack is not dead yet; the rest go back into the dark. Under the mountain it is always night for Bloodreavers. Draft number.",
                    new AcceptableValueRange<float>(2f, 120f)));
            // The three job sizes all have a minimum of 1, so a job never asks for nothing.
            MineBringIronScrap = cfg.Bind("Nidavellir", "MineBringIronScrap", 20,
                Admin("P-VAMP-100 (N21 A): the board's bring job at the Iron Mine: how much iron scrap to bring up to the board. Draft number.",
                    new AcceptableValueRange<int>(1, 200)));
            MineBringBlackMarble = cfg.Bind("Nidavellir", "MineBringBlackMarble", 10,
                Admin("P-VAMP-100 (N21 A): the board's bring job at the Marble Mine: how much black marble to bring up to the board. Draft number.",
                    new AcceptableValueRange<int>(1, 200)));
            MineClearBloodreavers = cfg.Bind("Nidavellir", "MineClearBloodreavers", 3,
                Admin("P-VAMP-100 (N21 A): the board's clear job: how many Bloodreavers break in at a mine's far end when a taker comes near. Draft number.",
                    new AcceptableValueRange<int>(1, 10)));
        }

        /// <summary>
        /// Each fallback equals its Bind default, so reads before Bind match a freshly bound file.
        /// </summary>
        internal static int IronPerDay => ForgeIronPerDay?.Value ?? 10;
        internal static int BlackMetalPerDay => ForgeBlackMetalPerDay?.Value ?? 4;
        internal static int ToolsPerDay => ForgeToolsPerDay?.Value ?? 1;
        internal static int RefillDays => OreRefillDays?.Value ?? 3;
        internal static int BreakInDays => BreakInEveryDays?.Value ?? 3;
        internal static float BreakInMinutesValue => BreakInMinutes?.Value ?? 20f;
        internal static int BringIron => MineBringIronScrap?.Value ?? 20;
        internal static int BringMarble => MineBringBlackMarble?.Value ?? 10;
        internal static int ClearCount => MineClearBloodreavers?.Value ?? 3;
    }

    // P-VAMP-100: Nidavellir underground - Server and Client: the guard settings (admin-only).
    internal static class Config100People
    {
        internal static ConfigEntry<float> GuardRefillSeconds;
        internal static ConfigEntry<bool> WatchTestsDvergar;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // Range 10-3600 seconds, default 120.
            GuardRefillSeconds = cfg.Bind("Nidavellir", "GuardRefillSeconds", 120f,
                Admin("P-VAMP-100 (N13 A): a guard post of Nidavellir (2 at the Great Gate, 2 watchmen and 2 archers in the gate hall) that is seen empty gets a new guard after this long (seconds). Posts are never empty for long. Draft number.",
                    new AcceptableValueRange<float>(10f, 3600f)));
            // On by default. Off narrows the test to vampires of other races.
            WatchTestsDvergar = cfg.Bind("Nidavellir", "WatchTestsDvergar", true,
                Admin("P-VAMP-100 (N14 A): the gate hall's watchmen test Nidavellir's own vampire Dvergar too (a vampire who walks through the garlic there is revealed to Nidavellir). Off = only vampires of other races are tested."));
        }

        /// <summary>
        /// Both fallbacks equal their Bind defaults.
        /// </summary>
        internal static float Refill => GuardRefillSeconds?.Value ?? 120f;
        internal static bool TestDvergar => WatchTestsDvergar?.Value ?? true;
    }
}
