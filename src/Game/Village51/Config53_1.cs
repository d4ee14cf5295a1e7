/*
 * Binds one admin-only on/off switch for building large places as scenery, and reports it as on
 * until Bind has run.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game.Village51;

/// <summary>P-VAMP-53: whether large places are built as fixed scenery.</summary>
internal static class Config53_1
{
    private const string Section = "VillagePlanner";
    private static ConfigEntry<bool>? _scenery;

    /// <summary>
    /// The range defaults to null, since a bool entry needs no value check.
    /// </summary>
    private static ConfigDescription Admin(string text, AcceptableValueBase? range = null) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    internal static void Bind(ConfigFile cfg)
    {
        // The default of true matches the fallback in TownScenery, so the switch reads the same
        // before and after Bind unless the file says otherwise.
        _scenery = cfg.Bind(Section, "TownScenery", true, Admin(
            "P-VAMP-53 (P-VAMP-55: every place over 3,000 network objects, decided once " +
            "per place): build the Market town's walls, floors, roofs and palisade, and the houses of every other place whose pieces would pass " +
            "3,000 network objects, as fixed scenery (no network object); doors, beds, " +
            "stations, chests, fires and seats stay usable. Off: every place is built " +
            "plainly."));
    }

    /// <summary>The switch's current value (default on).</summary>
    internal static bool TownScenery => _scenery?.Value ?? true;
}
