/*
 * Registers the admin-only settings for the settlers' daily work and for the board's work-spot
 * jobs, then packs them into two settings objects for the village logic. Bind puts the work
 * entries in the SettlementWork section and the job entries in WorkSpotJobs. Each entry gets a
 * default, and each numeric entry also gets an accepted range. Settings and JobSettings may be
 * called before Bind: any entry that is still null falls back to a literal equal to its Bind
 * default. Both results pass through Clamped before they are returned. The two monster lists are
 * handed on as raw Biome:prefab text.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Village55;

namespace ZaltaVel.Game.Village55
{
    /// <summary>
    /// P-VAMP-55: configures the settlers' work and the mission board's work-spot jobs.
    /// This covers the work itself, its hours, what a working day brings in, which beasts
    /// come in each biome, and what each job pays.
    /// </summary>
    internal static class Config55_3
    {
        /// <summary>
        /// Master switch for settler work only; the jobs have their own switch, _jobsOn.
        /// </summary>
        static ConfigEntry<bool> _on;
        /// <summary>
        /// Work timing and spacing: step interval, walk and arrive distances, the share of settlers
        /// out at once, and the day fractions at which work starts and ends.
        /// </summary>
        static ConfigEntry<float> _tick, _walk, _arrive, _share, _start, _end;
        /// <summary>
        /// Per-settler yields for a whole working day, one entry per output.
        /// </summary>
        static ConfigEntry<float> _wood, _ore, _stone, _huntFood, _huntMeat, _hides, _fishFood, _fishMeat;
        static ConfigEntry<int> _perSpot;
        static ConfigEntry<bool> _jobsOn;
        /// <summary>
        /// Job weights, the guard and clear time limits in real minutes, and the presence and visit
        /// radii in metres.
        /// </summary>
        static ConfigEntry<float> _bringW, _guardW, _clearW, _guardMin, _clearMin, _present, _visit;
        /// <summary>
        /// Job payouts, carried loads, beast counts and the taker cap, each paired with the
        /// WorkSpotJobs key it is bound to below.
        /// </summary>
        static ConfigEntry<int> _bringC, _guardC, _clearC, _bringS, _guardS, _clearS,
            _bringWood, _bringStone, _guardN, _clearN, _takers;
        /// <summary>
        /// Per-biome beast lists, written as comma-separated Biome:prefab pairs.
        /// </summary>
        static ConfigEntry<string> _guardMon, _clearMon;

        /// <summary>
        /// Adds the admin-only flag to every entry. Numeric entries pass their accepted range; the
        /// toggles and text entries pass none.
        /// </summary>
        static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // The two sections are independent: turning this off leaves WorkSpotJobs' own Enabled
            // switch as it is.
            _on = cfg.Bind("SettlementWork", "Enabled", true, Admin("P-VAMP-55: settlers walk out to their settlement's work spots by day (lumber by real trees, hunting on open ground, fishing at real water, mining by real rock) and come home at dusk; their work fills the food store and the workshops' inputs. Off: P-VAMP-54's flat hunting and fishing food again."));
            // Bounded to 10 to 3600 seconds; the fallback in Settings is the same 30.
            _tick = cfg.Bind("SettlementWork", "TickSeconds", 30f, Admin("P-VAMP-55: seconds between two work steps of a settlement within 300 m of a player ([VillageLife]: ten times slower within 1,500 m, none farther). Untuned.", new AcceptableValueRange<float>(10f, 3600f)));
            _walk = cfg.Bind("SettlementWork", "WalkRange", 150f, Admin("P-VAMP-55: within this many metres of a player the settlers really walk to their spots and only those standing there work; farther away nobody walks and the work is credited on the timer. Untuned.", new AcceptableValueRange<float>(0f, 1000f)));
            _arrive = cfg.Bind("SettlementWork", "ArriveRadius", 10f, Admin("P-VAMP-55: a settler this close to its work spot is working there, metres. Untuned.", new AcceptableValueRange<float>(2f, 50f)));
            _perSpot = cfg.Bind("SettlementWork", "WorkersPerSpot", 2, Admin("P-VAMP-55: the most settlers working one work spot. Untuned.", new AcceptableValueRange<int>(0, 10)));
            _share = cfg.Bind("SettlementWork", "WorkerShare", 0.5f, Admin("P-VAMP-55: the share of a settlement's settlers that may go out to work at once (the rest stay in the village). Untuned.", new AcceptableValueRange<float>(0f, 1f)));
            // The ranges of WorkStart (0.2 to 0.7) and WorkEnd (0.25 to 0.8) overlap, so the
            // ranges alone do not keep the end after the start.
            _start = cfg.Bind("SettlementWork", "WorkStart", 0.27f, Admin("P-VAMP-55: the time of day the workers go out (visible day fraction: 0.25 sunrise, 0.5 noon, 0.75 sunset; [DayNight] keeps it). Untuned.", new AcceptableValueRange<float>(0.2f, 0.7f)));
            _end = cfg.Bind("SettlementWork", "WorkEnd", 0.7f, Admin("P-VAMP-55: the time of day the workers go home (visible day fraction; before sunset at 0.75 so they are home at dusk). Untuned.", new AcceptableValueRange<float>(0.25f, 0.8f)));
            // Yields count for a full working day and are each bounded to 0 to 100. With the
            // default hours 0.27 to 0.70, that day spans 0.43 of a day fraction.
            _wood = cfg.Bind("SettlementWork", "LumberWood", 6f, Admin("P-VAMP-55: wood units (workshop inputs; the trader's wood when the workshops are full) one settler cuts in a whole working day. Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _ore = cfg.Bind("SettlementWork", "MineOre", 3f, Admin("P-VAMP-55: ore units one settler digs in a whole working day at a mining spot by a smeltable ore vein. Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _stone = cfg.Bind("SettlementWork", "MineStone", 6f, Admin("P-VAMP-55: stone for the trader one settler breaks in a whole working day at a mining spot by plain rock. Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _huntFood = cfg.Bind("SettlementWork", "HuntFood", 2f, Admin("P-VAMP-55: food units one hunter brings into the store in a whole working day (replaces [VillageNeeds] HuntFoodPerDay while work is on). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _huntMeat = cfg.Bind("SettlementWork", "HuntMeat", 2f, Admin("P-VAMP-55: meat units (smokehouse input) one hunter brings in a whole working day. Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _hides = cfg.Bind("SettlementWork", "HuntHides", 1f, Admin("P-VAMP-55: hide units (tannery input) one hunter brings in a whole working day. Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _fishFood = cfg.Bind("SettlementWork", "FishFood", 2f, Admin("P-VAMP-55: food units one fisher brings into the store in a whole working day (replaces [VillageNeeds] FishFoodPerDay while work is on). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _fishMeat = cfg.Bind("SettlementWork", "FishMeat", 2f, Admin("P-VAMP-55: fish units (smokehouse input) one fisher brings in a whole working day. Untuned.", new AcceptableValueRange<float>(0f, 100f)));

            // The job entries start here. The three weights below are set against one another, so
            // with the defaults 2, 1 and 1 a bring job holds 2 of a total weight of 4.
            _jobsOn = cfg.Bind("WorkSpotJobs", "Enabled", true, Admin("P-VAMP-55: the mission board posts one work-spot job a day (bring wood or stone from a spot, guard the fishers at dawn, clear the beasts near the hunting spot), with a map pin to the spot for those who take it."));
            _bringW = cfg.Bind("WorkSpotJobs", "BringWeight", 2f, Admin("P-VAMP-55: how often a bring job is posted, against the other weights (0 = never). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _guardW = cfg.Bind("WorkSpotJobs", "GuardWeight", 1f, Admin("P-VAMP-55: how often a guard-the-fishers job is posted, against the other weights (0 = never). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            _clearW = cfg.Bind("WorkSpotJobs", "ClearWeight", 1f, Admin("P-VAMP-55: how often a clear-the-beasts job is posted, against the other weights (0 = never). Untuned.", new AcceptableValueRange<float>(0f, 100f)));
            // Coin and standing entries accept 0, while the carried loads below have a floor of 1.
            _bringC = cfg.Bind("WorkSpotJobs", "BringCoins", 40, Admin("P-VAMP-55: coins for the player who hands in a bring job's load. Untuned.", new AcceptableValueRange<int>(0, 10000)));
            _guardC = cfg.Bind("WorkSpotJobs", "GuardCoins", 60, Admin("P-VAMP-55: coins for each taker who guarded the fishers at dawn. Untuned.", new AcceptableValueRange<int>(0, 10000)));
            _clearC = cfg.Bind("WorkSpotJobs", "ClearCoins", 80, Admin("P-VAMP-55: coins for each taker who was there when the beasts were cleared. Untuned.", new AcceptableValueRange<int>(0, 10000)));
            _bringS = cfg.Bind("WorkSpotJobs", "BringStanding", 2, Admin("P-VAMP-55: Viking Settlements standing a done bring job gives (settlements only; towns pay coins). Untuned.", new AcceptableValueRange<int>(0, 100)));
            _guardS = cfg.Bind("WorkSpotJobs", "GuardStanding", 3, Admin("P-VAMP-55: standing per paid taker of a guard job. Untuned.", new AcceptableValueRange<int>(0, 100)));
            _clearS = cfg.Bind("WorkSpotJobs", "ClearStanding", 4, Admin("P-VAMP-55: standing per paid taker of a clear job. Untuned.", new AcceptableValueRange<int>(0, 100)));
            _bringWood = cfg.Bind("WorkSpotJobs", "BringWood", 20, Admin("P-VAMP-55: wood the woodcutters hand a taker at the lumber spot to carry to the board. Untuned.", new AcceptableValueRange<int>(1, 200)));
            _bringStone = cfg.Bind("WorkSpotJobs", "BringStone", 15, Admin("P-VAMP-55: stone the miners hand a taker at the mining spot to carry to the board. Untuned.", new AcceptableValueRange<int>(1, 200)));
            // GuardCount's range starts at 0, ClearCount's at 1.
            _guardN = cfg.Bind("WorkSpotJobs", "GuardCount", 2, Admin("P-VAMP-55: beasts that come at the fishing spot at dawn when a taker is there. Untuned.", new AcceptableValueRange<int>(0, 10)));
            _clearN = cfg.Bind("WorkSpotJobs", "ClearCount", 3, Admin("P-VAMP-55: beasts that appear at the hunting spot when a taker comes near. Untuned.", new AcceptableValueRange<int>(1, 10)));
            // The floor of 1 means that, as far as this range goes, a job admits at least one
            // taker.
            _takers = cfg.Bind("WorkSpotJobs", "MaxTakers", 4, Admin("P-VAMP-55: the most players taking one work-spot job.", new AcceptableValueRange<int>(1, 10)));
            // The guard window ranges from 1 to 60 minutes and the clear window from 2 to 120.
            // Both count real minutes, not the day fractions used by WorkStart and WorkEnd.
            _guardMin = cfg.Bind("WorkSpotJobs", "GuardMinutes", 4f, Admin("P-VAMP-55: real minutes the dawn guard lasts from the workers' start. Untuned.", new AcceptableValueRange<float>(1f, 60f)));
            _clearMin = cfg.Bind("WorkSpotJobs", "ClearMinutes", 20f, Admin("P-VAMP-55: real minutes to kill the beasts at the hunting spot once they appear. Untuned.", new AcceptableValueRange<float>(2f, 120f)));
            _present = cfg.Bind("WorkSpotJobs", "PresentRadius", 40f, Admin("P-VAMP-55: a taker this close to the spot is there (guarding, clearing), metres.", new AcceptableValueRange<float>(10f, 200f)));
            _visit = cfg.Bind("WorkSpotJobs", "VisitRadius", 12f, Admin("P-VAMP-55: a bring job's taker this close to the spot gets the workers' load, metres.", new AcceptableValueRange<float>(3f, 60f)));
            // These two strings have no range check. The same default text is repeated as the
            // fallback in JobSettings, so a changed default must be edited in both places.
            _guardMon = cfg.Bind("WorkSpotJobs", "GuardMonsters", "Meadows:Neck,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee", Admin("P-VAMP-55: the beasts that come for the fishers at dawn, per biome (Biome:prefab; a biome not listed uses the first)."));
            _clearMon = cfg.Bind("WorkSpotJobs", "ClearMonsters", "Meadows:Greyling,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee", Admin("P-VAMP-55: the beasts to clear near the hunting spot, per biome (Biome:prefab; a biome not listed uses the first)."));
        }

        /// <summary>
        /// Builds the work settings from the bound entries. Each ?. yields null while Bind has not
        /// run, and ?? then supplies a literal that matches Bind's default, so the values agree
        /// either way. Clamped runs last, on the filled object.
        /// </summary>
        internal static WorkSettings55_3 Settings()
        {
            return new WorkSettings55_3
            {
                Enabled = _on?.Value ?? true,
                TickSeconds = _tick?.Value ?? 30f, WalkRange = _walk?.Value ?? 150f, ArriveRadius = _arrive?.Value ?? 10f,
                WorkersPerSpot = _perSpot?.Value ?? 2, WorkerShare = _share?.Value ?? 0.5f,
                WorkStart = _start?.Value ?? 0.27f, WorkEnd = _end?.Value ?? 0.70f,
                LumberWood = _wood?.Value ?? 6f, MineOre = _ore?.Value ?? 3f, MineStone = _stone?.Value ?? 6f,
                HuntFood = _huntFood?.Value ?? 2f, HuntMeat = _huntMeat?.Value ?? 2f, HuntHides = _hides?.Value ?? 1f,
                FishFood = _fishFood?.Value ?? 2f, FishMeat = _fishMeat?.Value ?? 2f
            }.Clamped();
        }

        /// <summary>
        /// Same pattern as Settings, applied to the job entries. The fallback literals again repeat
        /// Bind's defaults, including both long monster strings, so changing a default means
        /// editing Bind and this method together.
        /// </summary>
        internal static WorkJobSettings55_3 JobSettings()
        {
            return new WorkJobSettings55_3
            {
                Enabled = _jobsOn?.Value ?? true,
                BringWeight = _bringW?.Value ?? 2f, GuardWeight = _guardW?.Value ?? 1f, ClearWeight = _clearW?.Value ?? 1f,
                BringCoins = _bringC?.Value ?? 40, GuardCoins = _guardC?.Value ?? 60, ClearCoins = _clearC?.Value ?? 80,
                BringStanding = _bringS?.Value ?? 2, GuardStanding = _guardS?.Value ?? 3, ClearStanding = _clearS?.Value ?? 4,
                BringWood = _bringWood?.Value ?? 20, BringStone = _bringStone?.Value ?? 15,
                GuardCount = _guardN?.Value ?? 2, ClearCount = _clearN?.Value ?? 3, MaxTakers = _takers?.Value ?? 4,
                GuardMinutes = _guardMin?.Value ?? 4f, ClearMinutes = _clearMin?.Value ?? 20f,
                PresentRadius = _present?.Value ?? 40f, VisitRadius = _visit?.Value ?? 12f,
                GuardMonsters = _guardMon?.Value ?? "Meadows:Neck,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee",
                ClearMonsters = _clearMon?.Value ?? "Meadows:Greyling,BlackForest:Greydwarf,Swamp:Draugr,Mountain:Wolf,Plains:Goblin,Mistlands:Seeker,AshLands:Charred_Melee"
            }.Clamped();
        }
    }
}
