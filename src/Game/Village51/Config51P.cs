/*
 * Registers the numbers used for making new village layouts as admin-only BepInEx entries in one
 * config section, and turns them back into a clamped VillageSizes51 on request. Bind must run
 * first. Until it does, every entry field is null, and Settings fills each property from a fresh
 * VillageSizes51 instead. Each entry gets its limit when it is bound, and Settings applies
 * VillageSizes51.Clamped on top of those limits, so a caller's values pass both checks. Per the
 * entries' own text, these values only feed layout making.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Game.Village51;

/// <summary>The build instructions' numbers (P-VAMP-51). All Admin-only, so by
/// default only the server's admin can change them. Only for making NEW layouts:
/// the game itself does not read these entries.</summary>
internal static class Config51P
{
    /// <summary>
    /// Every key below is bound under this one section. BepInEx finds a stored value by section and
    /// key together, so renaming the section means values saved under the old name are no longer
    /// picked up.
    /// </summary>
    private const string Section = "VillageSizes";

    /// <summary>
    /// These stay null until Bind runs, which is why Settings reads each one through ?. and falls
    /// back to a default.
    /// </summary>
    private static ConfigEntry<int>? _smallMin, _smallMax, _mediumMin, _mediumMax,
        _largeMin, _largeMax, _towerFloors;
    /// <summary>
    /// Diameters, widths, margins and radii are in metres. The two slopes are rise over run, and
    /// FlattenSmooth is a share from 0 to 1.
    /// </summary>
    private static ConfigEntry<float>? _smallMinD, _smallMaxD, _mediumMinD, _mediumMaxD,
        _largeMinD, _largeMaxD, _main, _lane, _gap, _grid, _streetSlope, _plotSlope,
        _wallMargin, _flatMargin, _flatSmooth, _smallCentre, _mediumCentre, _largeCentre,
        _core, _lightSpacing;
    /// <summary>
    /// These are counts of fields and animal pens outside a village. A count of 0 is allowed and
    /// means none.
    /// </summary>
    private static ConfigEntry<int>? _smallFields, _mediumFields, _largeFields,
        _smallPens, _mediumPens, _largePens;

    /// <summary>
    /// Wraps the text and the value limit together with a ConfigurationManagerAttributes that sets
    /// IsAdminOnly. BepInEx clamps a value that is out of range into the given range whenever it is
    /// set or loaded.
    /// </summary>
    private static ConfigDescription Admin(string text, AcceptableValueBase? range) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    /// <summary>
    /// Each cfg.Bind call either creates the entry with the given default when the file lacks that
    /// key, or picks up the value already stored under it.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        // The minimum and maximum are limited separately, each to the same range. For example,
        // SmallMinBuildings 6 with SmallMaxBuildings 4 passes both checks at bind time.
        _smallMin = cfg.Bind(Section, "SmallMinBuildings", 3, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: fewest " +
            "buildings in a small village (outposts, camps).", new AcceptableValueRange<int>(1, 8)));
        _smallMax = cfg.Bind(Section, "SmallMaxBuildings", 5, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: most " +
            "buildings in a small village.", new AcceptableValueRange<int>(1, 8)));
        // The diameter ranges overlap across sizes: small is 24..140, medium 50..300 and large
        // 100..400. A small village's diameter setting can therefore exceed a medium village's
        // minimum.
        _smallMinD = cfg.Bind(Section, "SmallMinDiameter", 40f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): smallest size across of a small village, metres.",
            new AcceptableValueRange<float>(24, 140)));
        _smallMaxD = cfg.Bind(Section, "SmallMaxDiameter", 100f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53 and " +
            "55: grown with the design plots): largest size across of a small village, metres.",
            new AcceptableValueRange<float>(24, 140)));
        _mediumMin = cfg.Bind(Section, "MediumMinBuildings", 10, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): fewest buildings in a medium village (Viking " +
            "Settlements villages, steadings, the Swamp, Mountain and Mistlands settlements).",
            new AcceptableValueRange<int>(3, 20)));
        _mediumMax = cfg.Bind(Section, "MediumMaxBuildings", 15, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): most buildings in a medium village.",
            new AcceptableValueRange<int>(3, 20)));
        _mediumMinD = cfg.Bind(Section, "MediumMinDiameter", 90f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): smallest size across of a medium village (its " +
            "wall), metres.", new AcceptableValueRange<float>(50, 300)));
        _mediumMaxD = cfg.Bind(Section, "MediumMaxDiameter", 220f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53 and " +
            "55: grown with the design plots): largest size across of a medium village, metres.",
            new AcceptableValueRange<float>(50, 300)));
        // Per its text, this count is extra to the buildings the core template already brings,
        // unlike the small and medium counts.
        _largeMin = cfg.Bind(Section, "LargeMinBuildings", 20, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): fewest buildings round a large village's Vikings " +
            "Village core (Vikings Village towns, Market towns), on top of the template's own " +
            "buildings (P-VAMP-52).", new AcceptableValueRange<int>(6, 40)));
        _largeMax = cfg.Bind(Section, "LargeMaxBuildings", 30, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): most buildings round a large village's core, on " +
            "top of the template's own buildings.", new AcceptableValueRange<int>(6, 40)));
        _largeMinD = cfg.Bind(Section, "LargeMinDiameter", 150f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53: " +
            "grown with the design plots): smallest size across of a large village (its " +
            "wall), metres.", new AcceptableValueRange<float>(100, 400)));
        _largeMaxD = cfg.Bind(Section, "LargeMaxDiameter", 320f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51 (P-VAMP-53 and " +
            "55: grown with the design plots): largest size across of a large village, metres.",
            new AcceptableValueRange<float>(100, 400)));
        _main = cfg.Bind(Section, "MainStreetWidth", 4.4f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: main " +
            "street width, metres (ValheimCityBuilder: 4.4).", new AcceptableValueRange<float>(2, 8)));
        // The lane range (1.5..8) and the main street range (2..8) are independent of each other.
        // For example, a LaneWidth of 6 with a MainStreetWidth of 4.4 passes both range checks.
        _lane = cfg.Bind(Section, "LaneWidth", 3f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: lane " +
            "width, metres (at most the main street's).", new AcceptableValueRange<float>(1.5f, 8)));
        _gap = cfg.Bind(Section, "PlotGap", 1f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: gap " +
            "between a plot and the street and between plots, metres.", new AcceptableValueRange<float>(0.5f, 6)));
        // An AcceptableValueList holding only 2 admits no other value. BepInEx replaces any other
        // value read from the file with the list's first entry, 2.
        _grid = cfg.Bind(Section, "Grid", 2f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: the plot " +
            "and wall grid, metres. Fixed at 2 (the wall pieces' size); listed for " +
            "reference.", new AcceptableValueList<float>(2f)));
        // As rise over run, the default 0.25 allows 1 m of climb for every 4 m of street.
        _streetSlope = cfg.Bind(Section, "StreetMaxSlope", 0.25f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: steepest " +
            "street (rise over run); a street ends where the ground gets steeper.",
            new AcceptableValueRange<float>(0.05f, 1)));
        // The limit scales with plot size. For a 6 by 8 m plot the diagonal is 10 m, so the
        // default 0.3 allows up to 3 m of ground difference to be flattened.
        _plotSlope = cfg.Bind(Section, "PlotMaxSlope", 0.3f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: largest " +
            "ground difference over a plot per metre of its diagonal that its " +
            "flattening may take.", new AcceptableValueRange<float>(0.05f, 1)));
        _wallMargin = cfg.Bind(Section, "WallMargin", 4f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: space " +
            "between the outermost plots and the wall, metres.", new AcceptableValueRange<float>(2, 12)));
        // A value of 0 is allowed and gives no levelled border.
        _flatMargin = cfg.Bind(Section, "FlattenMargin", 1.5f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: levelled " +
            "border round a plot without its own flattening markers, metres.",
            new AcceptableValueRange<float>(0, 6)));
        // At the default 0.5, half of a pad's edge is blended into the surrounding ground. At 0
        // none of it is blended, and at 1 all of it is.
        _flatSmooth = cfg.Bind(Section, "FlattenSmooth", 0.5f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: share of a " +
            "pad's edge blended into the ground (PlanBuild's smooth), 0..1.",
            new AcceptableValueRange<float>(0, 1)));
        // The range is a float range, so "even" is not enforced here. A value such as 7 passes the
        // check. At the default of 10, the green spans 5 cells of the 2 m grid.
        _smallCentre = cfg.Bind(Section, "SmallCentre", 10f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: side of a " +
            "small village's green, metres (even).", new AcceptableValueRange<float>(6, 20)));
        _mediumCentre = cfg.Bind(Section, "MediumCentre", 16f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: side of a " +
            "medium village's green or square, metres (even).", new AcceptableValueRange<float>(8, 30)));
        _largeCentre = cfg.Bind(Section, "LargeCentre", 20f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: side of a " +
            "large village's market or gate plaza, metres (even).", new AcceptableValueRange<float>(10, 40)));
        // A radius of 0 is within range and keeps no space free for the core.
        _core = cfg.Bind(Section, "CoreRadius", 60f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: radius kept " +
            "free for the Vikings Village template core of a large village, metres " +
            "(Market town 60).", new AcceptableValueRange<float>(0, 80)));
        // At 2 m per storey, the default of 2 gives a 4 m tower with its deck on top.
        _towerFloors = cfg.Bind(Section, "TowerFloors", 2, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: storeys of a " +
            "large village's corner watchtowers (2 m each, deck on top).",
            new AcceptableValueRange<int>(1, 4)));
        _smallFields = cfg.Bind(Section, "SmallFields", 1, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: fields " +
            "outside a small village.", new AcceptableValueRange<int>(0, 4)));
        _mediumFields = cfg.Bind(Section, "MediumFields", 2, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: fields " +
            "outside a medium village's gates.", new AcceptableValueRange<int>(0, 6)));
        _largeFields = cfg.Bind(Section, "LargeFields", 4, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: fields " +
            "outside a large village's gates.", new AcceptableValueRange<int>(0, 8)));
        _smallPens = cfg.Bind(Section, "SmallPens", 0, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: animal " +
            "pens outside a small village.", new AcceptableValueRange<int>(0, 2)));
        _mediumPens = cfg.Bind(Section, "MediumPens", 1, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: animal " +
            "pens outside a medium village.", new AcceptableValueRange<int>(0, 4)));
        _largePens = cfg.Bind(Section, "LargePens", 2, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: animal " +
            "pens outside a large village.", new AcceptableValueRange<int>(0, 4)));
        // Spacing is in metres along a street. At the default of 12, a 60 m street has room for
        // about five gaps between lights.
        _lightSpacing = cfg.Bind(Section, "LightSpacing", 12f, Admin(
            "Only for making new layouts, not read by the game. P-VAMP-51: distance " +
            "between street lights, metres.", new AcceptableValueRange<float>(6, 40)));
    }

    /// <summary>The current values as settings (clamped).</summary>
    internal static VillageSizes51 Settings()
    {
        // d is only read for fallbacks, when an entry is still null because Bind has not run.
        var d = new VillageSizes51();
        // Callers get the result of Clamped, so its limits apply on top of the BepInEx ranges set
        // in Bind.
        return new VillageSizes51
        {
            SmallMinBuildings = _smallMin?.Value ?? d.SmallMinBuildings,
            SmallMaxBuildings = _smallMax?.Value ?? d.SmallMaxBuildings,
            SmallMinDiameter = _smallMinD?.Value ?? d.SmallMinDiameter,
            SmallMaxDiameter = _smallMaxD?.Value ?? d.SmallMaxDiameter,
            MediumMinBuildings = _mediumMin?.Value ?? d.MediumMinBuildings,
            MediumMaxBuildings = _mediumMax?.Value ?? d.MediumMaxBuildings,
            MediumMinDiameter = _mediumMinD?.Value ?? d.MediumMinDiameter,
            MediumMaxDiameter = _mediumMaxD?.Value ?? d.MediumMaxDiameter,
            LargeMinBuildings = _largeMin?.Value ?? d.LargeMinBuildings,
            LargeMaxBuildings = _largeMax?.Value ?? d.LargeMaxBuildings,
            LargeMinDiameter = _largeMinD?.Value ?? d.LargeMinDiameter,
            LargeMaxDiameter = _largeMaxD?.Value ?? d.LargeMaxDiameter,
            MainStreetWidth = _main?.Value ?? d.MainStreetWidth,
            LaneWidth = _lane?.Value ?? d.LaneWidth,
            PlotGap = _gap?.Value ?? d.PlotGap,
            Grid = _grid?.Value ?? d.Grid,
            StreetMaxSlope = _streetSlope?.Value ?? d.StreetMaxSlope,
            PlotMaxSlope = _plotSlope?.Value ?? d.PlotMaxSlope,
            WallMargin = _wallMargin?.Value ?? d.WallMargin,
            FlattenMargin = _flatMargin?.Value ?? d.FlattenMargin,
            FlattenSmooth = _flatSmooth?.Value ?? d.FlattenSmooth,
            SmallCentre = _smallCentre?.Value ?? d.SmallCentre,
            MediumCentre = _mediumCentre?.Value ?? d.MediumCentre,
            LargeCentre = _largeCentre?.Value ?? d.LargeCentre,
            CoreRadius = _core?.Value ?? d.CoreRadius,
            TowerFloors = _towerFloors?.Value ?? d.TowerFloors,
            SmallFields = _smallFields?.Value ?? d.SmallFields,
            MediumFields = _mediumFields?.Value ?? d.MediumFields,
            LargeFields = _largeFields?.Value ?? d.LargeFields,
            SmallPens = _smallPens?.Value ?? d.SmallPens,
            MediumPens = _mediumPens?.Value ?? d.MediumPens,
            LargePens = _largePens?.Value ?? d.LargePens,
            LightSpacing = _lightSpacing?.Value ?? d.LightSpacing
        }.Clamped();
    }
}
