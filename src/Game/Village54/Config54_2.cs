/*
 * Exposes the settlement-caravan options as admin-only config entries and hands the rest of the
 * game one snapshot of them. Bind must run once first: it registers every key under the section,
 * with its default and allowed range. Settings() then copies the current value of each entry into
 * a new CaravanSettings54 object. Range reads just the travel distance without building that
 * object. Until Bind has run, every field is null, so both readers fall back to hard-coded numbers
 * that match the Bind defaults.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game.Village54
{
    /// <summary>P-VAMP-54: settlement caravans (the [SettlementCaravans] section).</summary>
    internal static class Config54_2
    {
        /// <summary>
        /// Internal, unlike the other sections' names, so other code can use it. Each entry in the
        /// config file is found by section plus key, so renaming this moves all caravan keys and
        /// leaves the saved values unread.
        /// </summary>
        internal const string Section = "SettlementCaravans";

        /// <summary>
        /// Every entry stays null until Bind assigns it. That is why Settings and Range read them
        /// with ?. and a fallback, rather than assuming Bind ran.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _pack;
        private static ConfigEntry<float> _interval;
        private static ConfigEntry<float> _chance;
        private static ConfigEntry<float> _range;
        private static ConfigEntry<float> _speed;
        private static ConfigEntry<float> _form;
        private static ConfigEntry<float> _stay;
        private static ConfigEntry<float> _raidChance;
        private static ConfigEntry<float> _raidSeconds;
        private static ConfigEntry<float> _storeGain;
        private static ConfigEntry<float> _tradeMood;
        private static ConfigEntry<float> _visitMood;
        private static ConfigEntry<float> _raidMood;
        private static ConfigEntry<float> _lostMood;
        private static ConfigEntry<float> _maxSlope;
        private static ConfigEntry<int> _maxOnRoad;
        private static ConfigEntry<int> _raidSize;
        private static ConfigEntry<int> _couriers;
        private static ConfigEntry<int> _escortCoins;
        private static ConfigEntry<int> _escortStanding;
        private static ConfigEntry<int> _maxEscorts;
        private static ConfigEntry<int> _stock;
        private static ConfigEntry<float> _playerNear;
        private static ConfigEntry<float> _ambushCooldown;
        private static ConfigEntry<int> _ambushStanding;
        private static ConfigEntry<int> _cargoMin;
        private static ConfigEntry<int> _cargoMax;

        /// <summary>
        /// Marks every caravan entry admin-only through ConfigurationManagerAttributes. When range
        /// is left null, the description carries no acceptable-value limit, as for the two bool
        /// entries.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Call once, before Settings or Range is read. For a key already in the config file, the
        /// stored value replaces the default given here.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind(Section, "Enabled", true, Admin(
                "Settlements with people send caravans to other places. A caravan is the trader with " +
                "couriers and a pack calf: it travels to another settlement or Vikings Village town, " +
                "sells there for a while (its stall at home is closed meanwhile) and comes back. A " +
                "villager also carries the settlement's goods into the other place's chests (a town: " +
                "its drop chest); a settlement that cannot send its trader sends only that villager."));
            // Allowed values run from 5 minutes up to 1440 minutes, which is one day.
            _interval = cfg.Bind(Section, "IntervalMinutes", 60f, Admin(
                "A settlement sends a caravan at most this often, in real minutes (sleeping does not " +
                "change it; Evvetia's choice, P-VAMP-92). Untuned.", new AcceptableValueRange<float>(5f, 1440f)));
            // A probability from 0 to 1. At 0 a due settlement never sends, and at 1 it sends at
            // the first check once it is due.
            _chance = cfg.Bind(Section, "Chance", 0.5f, Admin(
                "The chance a due settlement really sends its caravan at a check (once a minute near a " +
                "player, slower farther away). Untuned.", new AcceptableValueRange<float>(0f, 1f)));
            _range = cfg.Bind(Section, "Range", 800f, Admin(
                "The farthest place a caravan travels to, metres (the trader and the goods alike). " +
                "Player settlements' couriers use it too when no partner settlement is within " +
                "[Settlements] CourierRange. Untuned.", new AcceptableValueRange<float>(100f, 3000f)));
            _playerNear = cfg.Bind(Section, "PlayerNear", 150f, Admin(
                "The villager with the goods leaves only while a player is this close to the " +
                "settlement (metres): it walks while somebody is around.", new AcceptableValueRange<float>(30f, 1000f)));
            // CargoMin and CargoMax each have their own 1 to 100 range. Settings passes both
            // through exactly as set.
            _cargoMin = cfg.Bind(Section, "CargoMin", 4, Admin(
                "Fewest goods the villager carries (one of the settlement biome's goods: what its " +
                "trader buys).", new AcceptableValueRange<int>(1, 100)));
            _cargoMax = cfg.Bind(Section, "CargoMax", 10, Admin(
                "Most goods the villager carries.", new AcceptableValueRange<int>(1, 100)));
            // The range stops at 0, so this option can only lower standing. The default of -5 is
            // applied at most once per person per AmbushCooldownSeconds.
            _ambushStanding = cfg.Bind(Section, "AmbushStanding", -5, Admin(
                "Standing change for the settlement whose caravan is ambushed on the road (a player, " +
                "bandits or Bloodreavers hit one of its people).", new AcceptableValueRange<int>(-100, 0)));
            _ambushCooldown = cfg.Bind(Section, "AmbushCooldownSeconds", 300f, Admin(
                "Seconds before an ambush of the same person counts again.", new AcceptableValueRange<float>(10f, 3600f)));
            // 0 is a valid setting that stops every caravan from starting. The upper bound is 20.
            _maxOnRoad = cfg.Bind(Section, "MaxOnRoad", 3, Admin(
                "P-VAMP-54: the most caravans forming or on the road at once, server-wide (0 = none start). " +
                "Trading caravans and villagers carrying goods both count (P-VAMP-92); a trader caravan " +
                "and the goods villager that goes with it count as one, and a goods villager going " +
                "alone counts as one (P-VAMP-93). When the limit is reached, nothing more leaves.",
                new AcceptableValueRange<int>(0, 20)));
            // Limited to 0.5 to 8 metres per second. At the default of 2.5, a trip to the default
            // 800 m range takes 320 seconds each way while nobody is near.
            _speed = cfg.Bind(Section, "Speed", 2.5f, Admin(
                "P-VAMP-54: metres per second a caravan travels (nobody near: it is moved on this timer; " +
                "near a player its people walk). Untuned.", new AcceptableValueRange<float>(0.5f, 8f)));
            _form = cfg.Bind(Section, "FormSeconds", 120f, Admin(
                "P-VAMP-54: seconds the caravan gathers at home before it leaves (time to take the escort " +
                "job on the board). Untuned.", new AcceptableValueRange<float>(0f, 1800f)));
            _stay = cfg.Bind(Section, "StaySeconds", 900f, Admin(
                "P-VAMP-54: seconds the travelling trader sells at the other place before going home. " +
                "Untuned.", new AcceptableValueRange<float>(30f, 7200f)));
            _raidChance = cfg.Bind(Section, "RaidChance", 0.2f, Admin(
                "P-VAMP-54: the chance Bloodreavers wait on the road of a trip (the settlement's seer warns " +
                "when it starts). Untuned.", new AcceptableValueRange<float>(0f, 1f)));
            _raidSize = cfg.Bind(Section, "RaidSize", 3, Admin(
                "P-VAMP-54: Bloodreavers that attack a caravan a player is near. Untuned.",
                new AcceptableValueRange<int>(1, 10)));
            _raidSeconds = cfg.Bind(Section, "RaidSeconds", 180f, Admin(
                "P-VAMP-54: seconds to beat the Bloodreavers before they make off with the goods. " +
                "Untuned.", new AcceptableValueRange<float>(30f, 900f)));
            // The range allows only 1 or 2 couriers.
            _couriers = cfg.Bind(Section, "Couriers", 2, Admin(
                "P-VAMP-54: couriers walking with the trader (1 or 2).", new AcceptableValueRange<int>(1, 2)));
            _pack = cfg.Bind(Section, "PackAnimal", true, Admin(
                "P-VAMP-54: a pack calf (a Lox calf that never grows up, P-VAMP-55) walks with the " +
                "caravan; it goes away when the trip ends."));
            // Paid to each escort present on arrival, up to MaxEscorts players. With the defaults,
            // 4 escorts earn 240 coins in all.
            _escortCoins = cfg.Bind(Section, "EscortCoins", 60, Admin(
                "P-VAMP-54: coins for each escort near the caravan when it arrives safely (the board's " +
                "escort job). Untuned.", new AcceptableValueRange<int>(0, 10000)));
            _escortStanding = cfg.Bind(Section, "EscortStanding", 3, Admin(
                "P-VAMP-54: standing with the caravan's home for each paid escort ([SettlementReputation] " +
                "on). Untuned.", new AcceptableValueRange<int>(0, 50)));
            _maxEscorts = cfg.Bind(Section, "MaxEscorts", 4, Admin(
                "P-VAMP-54: players who can take one caravan's escort job.", new AcceptableValueRange<int>(1, 10)));
            _storeGain = cfg.Bind(Section, "StoreGain", 12f, Admin(
                "P-VAMP-54: food units a caravan brings home into the settlement's stores after a good trip. " +
                "Untuned.", new AcceptableValueRange<float>(0f, 200f)));
            _stock = cfg.Bind(Section, "StockCount", 6, Admin(
                "P-VAMP-54: pieces of the other place's goods added to the home trader's stock after a " +
                "good trip. Untuned.", new AcceptableValueRange<int>(0, 100)));
            _tradeMood = cfg.Bind(Section, "TradeMood", 4f, Admin(
                "P-VAMP-54: mood change at home after a good trip. Untuned.", new AcceptableValueRange<float>(0f, 50f)));
            _visitMood = cfg.Bind(Section, "VisitMood", 2f, Admin(
                "P-VAMP-54: mood change at the place a travelling trader visits. Untuned.", new AcceptableValueRange<float>(0f, 50f)));
            // RaidMood and LostMood are limited to -50 through 0, so they can only lower mood.
            // TradeMood and VisitMood are limited to 0 through 50, so they can only raise it.
            _raidMood = cfg.Bind(Section, "RaidMood", -6f, Admin(
                "P-VAMP-54: mood change at home when Bloodreavers rob its caravan. Untuned.", new AcceptableValueRange<float>(-50f, 0f)));
            _lostMood = cfg.Bind(Section, "LostMood", -10f, Admin(
                "P-VAMP-54: mood change at home when its trader dies on the road. Untuned.", new AcceptableValueRange<float>(-50f, 0f)));
            // Height gained per metre travelled, from 0.2 to 5. The default of 1.2 allows 1.2 m of
            // climb over 1 m of ground.
            _maxSlope = cfg.Bind(Section, "MaxSlope", 1.2f, Admin(
                "P-VAMP-54: the steepest ground a caravan's way over land may cross (height per metre); " +
                "no way found = the trip is skipped. Untuned.", new AcceptableValueRange<float>(0.2f, 5f)));
        }

        /// <summary>
        /// Builds a new object on every call, so a caller holds a snapshot: later config edits show
        /// up only in a later call. Each fallback copies the default given in Bind, so a changed
        /// default must be changed in both places.
        /// </summary>
        internal static Logic.Village54.CaravanSettings54 Settings() => new Logic.Village54.CaravanSettings54
        {
            On = _enabled?.Value ?? true,
            IntervalMinutes = _interval?.Value ?? 60f,
            Chance = _chance?.Value ?? 0.5f,
            Range = _range?.Value ?? 800f,
            MaxOnRoad = _maxOnRoad?.Value ?? 3,
            Speed = _speed?.Value ?? 2.5f,
            FormSeconds = _form?.Value ?? 120f,
            StaySeconds = _stay?.Value ?? 900f,
            RaidChance = _raidChance?.Value ?? 0.2f,
            RaidSize = _raidSize?.Value ?? 3,
            RaidSeconds = _raidSeconds?.Value ?? 180f,
            Couriers = _couriers?.Value ?? 2,
            PackAnimal = _pack?.Value ?? true,
            EscortCoins = _escortCoins?.Value ?? 60,
            EscortStanding = _escortStanding?.Value ?? 3,
            MaxEscorts = _maxEscorts?.Value ?? 4,
            StoreGain = _storeGain?.Value ?? 12f,
            StockCount = _stock?.Value ?? 6,
            TradeMood = _tradeMood?.Value ?? 4f,
            VisitMood = _visitMood?.Value ?? 2f,
            RaidMood = _raidMood?.Value ?? -6f,
            LostMood = _lostMood?.Value ?? -10f,
            MaxSlope = _maxSlope?.Value ?? 1.2f,
            PlayerNear = _playerNear?.Value ?? 150f,
            CargoMin = _cargoMin?.Value ?? 4,
            CargoMax = _cargoMax?.Value ?? 10,
            AmbushStanding = _ambushStanding?.Value ?? -5,
            AmbushCooldownSeconds = _ambushCooldown?.Value ?? 300f
        };

        /// <summary>
        /// Reads only the travel distance, with the same 800 m fallback as Settings, for code that
        /// needs no other caravan values.
        /// </summary>
        internal static float Range => _range?.Value ?? 800f;
    }
}
