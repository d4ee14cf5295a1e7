/*
 * Binds the admin-only settings for the settlement house pass: repair rate and radius, ruins,
 * material upgrades and scan interval. It also binds three upgrade tiers (stone, iron-bound, black
 * marble), each with a boss key, a material list, a coin total and a standing total. Settings
 * starts from a default HouseSettings53_2 and overwrites its scalar fields. It rebuilds the
 * per-tier arrays with four slots: slot 0 keeps a base tier and slots 1 to 3 are the three
 * upgrades in order. Config55_2.Apply then acts on the result last.
 */
using System.Linq;
using BepInEx.Configuration;
using ZaltaVel.Game.Village55;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Village51;

/// <summary>Settlement houses (P-VAMP-53): the server-side repair pass, ruins and the
/// boss-gated material upgrades of a house's pieces.</summary>
internal static class Config53_2
{
    private const string Section = "SettlementHouses";

    /// <summary>
    /// Settings treats this entry as the marker that Bind has run. The other entries are only
    /// dereferenced with ! after it is found non-null.
    /// </summary>
    private static ConfigEntry<bool>? _repair;
    private static ConfigEntry<bool>? _ruins, _upgrades;
    private static ConfigEntry<float>? _repairRate, _repairRadius, _ruinSeconds,
        _upgradeRate, _scan;
    /// <summary>
    /// Per the entry text, an empty key means the tier is always allowed, and an empty material
    /// string means the tier is never posted.
    /// </summary>
    private static ConfigEntry<string>? _stoneKey, _ironKey, _marbleKey;
    private static ConfigEntry<string>? _stoneMat, _ironMat, _marbleMat;
    private static ConfigEntry<int>? _stoneCoins, _ironCoins, _marbleCoins;
    private static ConfigEntry<int>? _stoneStanding, _ironStanding, _marbleStanding;

    private static ConfigDescription Admin(string text, AcceptableValueBase? range = null) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    internal static void Bind(ConfigFile cfg)
    {
        _repair = cfg.Bind(Section, "RepairOn", true, Admin(
            "P-VAMP-53: the server puts back the missing pieces of a planned settlement's " +
            "houses and kit structures (only the planner's own pieces, never a player's), " +
            "while a player is near."));
        _repairRate = cfg.Bind(Section, "RepairPiecesPerSecond", 3f, Admin(
            "P-VAMP-53: how many missing pieces the server puts back per second at one " +
            "settlement.", new AcceptableValueRange<float>(0.1f, 50f)));
        _repairRadius = cfg.Bind(Section, "RepairRadius", 60f, Admin(
            "P-VAMP-53: a missing piece is put back only while a player is within this " +
            "many metres of it.", new AcceptableValueRange<float>(10, 300)));
        _ruins = cfg.Bind(Section, "RuinsOn", true, Admin(
            "P-VAMP-53: a settlement house that loses its bed or hearth stays as a " +
            "ruin, and its settlers rebuild it from its piece list while the settlement has people."));
        _ruinSeconds = cfg.Bind(Section, "RuinRebuildSecondsPerPiece", 15f, Admin(
            "P-VAMP-53: the settlers put back one piece of a ruin every this many " +
            "seconds (while a player is within 300 m).", new AcceptableValueRange<float>(1f, 600)));
        _upgrades = cfg.Bind(Section, "UpgradesOn", true, Admin(
            "P-VAMP-53: as bosses fall, a settlement posts house upgrades (wood, stone, " +
            "iron-bound, black marble) on its mission board for players to supply."));
        _upgradeRate = cfg.Bind(Section, "UpgradePiecesPerSecond", 2f, Admin(
            "P-VAMP-53: how many pieces per second an upgraded house is taken down and " +
            "built up.", new AcceptableValueRange<float>(0.1f, 50f)));
        _scan = cfg.Bind(Section, "ScanSeconds", 10f, Admin(
            "P-VAMP-53: how often the server looks over a settlement's pieces while a " +
            "player is near (seconds).", new AcceptableValueRange<float>(2f, 120f)));
        // Per their text, the tiers are chained: iron-bound also needs stone's key, and black
        // marble needs both lower keys. Nothing in Bind enforces that chain.
        _stoneKey = cfg.Bind(Section, "StoneBossKey", "defeated_gdking", Admin(
            "P-VAMP-53: the server-wide boss key that allows stone houses (empty = always)."));
        _ironKey = cfg.Bind(Section, "IronBoundBossKey", "defeated_bonemass", Admin(
            "P-VAMP-53: the server-wide boss key that allows iron-bound houses (empty = " +
            "always; stone's key is needed too)."));
        _marbleKey = cfg.Bind(Section, "BlackMarbleBossKey", "defeated_queen", Admin(
            "P-VAMP-53: the server-wide boss key that allows black marble houses (empty " +
            "= always; the lower tiers' keys are needed too)."));
        // The format is item:count pairs separated by commas, and Settings passes it to
        // Houses53_2.ParseNeeds. The default yields two needs, 60 Stone and 30 Wood.
        _stoneMat = cfg.Bind(Section, "StoneMaterials", "Stone:60,Wood:30", Admin(
            "P-VAMP-53: what players deliver for one stone house: item:count,... " +
            "(empty = never posted)."));
        _ironMat = cfg.Bind(Section, "IronBoundMaterials", "RoundLog:40,Iron:12", Admin(
            "P-VAMP-53: what players deliver for one iron-bound house: item:count,... " +
            "(empty = never posted)."));
        _marbleMat = cfg.Bind(Section, "BlackMarbleMaterials", "BlackMarble:60,Iron:10",
            Admin(
                "P-VAMP-53: what players deliver for one black marble house: item:count," +
                "... (empty = never posted)."));
        // This is a total for the whole upgrade, divided among the deliveries that make it up
        // rather than paid per delivery.
        _stoneCoins = cfg.Bind(Section, "StoneCoins", 150, Admin(
            "P-VAMP-53: coins a stone upgrade pays in all, shared by the deliveries.",
            new AcceptableValueRange<int>(0, 100000)));
        _ironCoins = cfg.Bind(Section, "IronBoundCoins", 300, Admin(
            "P-VAMP-53: coins an iron-bound upgrade pays in all, shared by the deliveries.",
            new AcceptableValueRange<int>(0, 100000)));
        _marbleCoins = cfg.Bind(Section, "BlackMarbleCoins", 600, Admin(
            "P-VAMP-53: coins a black marble upgrade pays in all, shared by the deliveries.",
            new AcceptableValueRange<int>(0, 100000)));
        _stoneStanding = cfg.Bind(Section, "StoneStanding", 10, Admin(
            "P-VAMP-53: standing with the village a stone upgrade gives in all, shared by " +
            "the deliveries.", new AcceptableValueRange<int>(0, 100)));
        _ironStanding = cfg.Bind(Section, "IronBoundStanding", 15, Admin(
            "P-VAMP-53: standing with the village an iron-bound upgrade gives in all, " +
            "shared by the deliveries.", new AcceptableValueRange<int>(0, 100)));
        _marbleStanding = cfg.Bind(Section, "BlackMarbleStanding", 20, Admin(
            "P-VAMP-53: standing with the village a black marble upgrade gives in all, " +
            "shared by the deliveries.", new AcceptableValueRange<int>(0, 100)));
    }

    /// <summary>The current values as the pass's settings (clamped).</summary>
    internal static HouseSettings53_2 Settings()
    {
        var d = new HouseSettings53_2();
        // If Bind never ran, the defaults are returned untouched and Config55_2.Apply is skipped
        // as well.
        if (_repair == null) return d;
        d.Repair = _repair.Value;
        // The ! is used because every entry is bound in the same Bind call as _repair, so a
        // non-null _repair implies the rest are set.
        d.Ruins = _ruins!.Value;
        d.Upgrades = _upgrades!.Value;
        d.RepairPerSecond = _repairRate!.Value;
        d.RepairRadius = _repairRadius!.Value;
        d.RuinSecondsPerPiece = _ruinSeconds!.Value;
        d.UpgradePerSecond = _upgradeRate!.Value;
        d.ScanSeconds = _scan!.Value;
        // Slot 0 is the base tier with an empty key. The ?? "" turns a null stored string into an
        // empty one, which the entry text treats as always allowed.
        d.Keys = new[] { "", _stoneKey!.Value ?? "", _ironKey!.Value ?? "",
            _marbleKey!.Value ?? "" };
        // Slot 0 is copied from the default HouseSettings53_2, so that default's Needs must have
        // at least one element.
        d.Needs = new[] {
            d.Needs[0],
            Houses53_2.ParseNeeds(_stoneMat!.Value),
            Houses53_2.ParseNeeds(_ironMat!.Value),
            Houses53_2.ParseNeeds(_marbleMat!.Value)
        };
        // Slot 0, the base tier, pays no coins and no standing.
        d.Coins = new[] { 0, _stoneCoins!.Value, _ironCoins!.Value, _marbleCoins!.Value };
        d.Standing = new[] { 0, _stoneStanding!.Value, _ironStanding!.Value,
            _marbleStanding!.Value };
        // Apply runs after every assignment above, so anything it sets on d replaces the values
        // taken from this file's entries.
        Config55_2.Apply(d);
        return d;
    }
}
