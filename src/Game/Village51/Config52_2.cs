/*
 * Binds six admin-only caps, each limited to 0..30, one for each kind of settlement: village,
 * steading, outpost, Swamp, Mountain and Mistlands. Caps reads them into a SettlerCaps52_2 and
 * clamps it, falling back to that type's defaults for any entry not yet bound.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Village51;

/// <summary>P-VAMP-52: how many settlers a settlement's houses take at most, one per
/// bed.</summary>
internal static class Config52_2
{
    private const string Section = "SettlersPerBed";

    /// <summary>
    /// These fields are null until Bind runs, and Caps reads each one through ?. for that reason.
    /// </summary>
    private static ConfigEntry<int>? _village, _steading, _outpost, _swamp, _mountain, _mistlands;

    private static ConfigDescription Admin(string text, AcceptableValueBase? range) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    internal static void Bind(ConfigFile cfg)
    {
        // Per the entry text, the settler count is the number of beds, limited to this cap. A
        // village whose houses hold 15 beds gets 12 settlers at the default, and one with 5 beds
        // gets 5. A cap of 0 allows none.
        _village = cfg.Bind(Section, "VillageMax", 12, Admin(
            "P-VAMP-52: most settlers in a Viking Settlements village: one per bed in " +
            "its houses, up to this.", new AcceptableValueRange<int>(0, 30)));
        _steading = cfg.Bind(Section, "SteadingMax", 8, Admin(
            "P-VAMP-52: most settlers in a steading: one per bed in its houses, up to " +
            "this.", new AcceptableValueRange<int>(0, 30)));
        _outpost = cfg.Bind(Section, "OutpostMax", 4, Admin(
            "P-VAMP-52: most settlers in an outpost: one per bed in its houses, up to " +
            "this.", new AcceptableValueRange<int>(0, 30)));
        _swamp = cfg.Bind(Section, "SwampMax", 10, Admin(
            "P-VAMP-52: most settlers in a Swamp settlement: one per bed in its houses, " +
            "up to this.", new AcceptableValueRange<int>(0, 30)));
        _mountain = cfg.Bind(Section, "MountainMax", 10, Admin(
            "P-VAMP-52: most settlers in a Mountain settlement: one per bed in its " +
            "houses, up to this.", new AcceptableValueRange<int>(0, 30)));
        _mistlands = cfg.Bind(Section, "MistlandsMax", 10, Admin(
            "P-VAMP-52: most settlers in a Mistlands settlement: one per bed in its " +
            "houses, up to this.", new AcceptableValueRange<int>(0, 30)));
    }

    /// <summary>The current values (clamped) as caps.</summary>
    internal static SettlerCaps52_2 Caps()
    {
        // d supplies only the fallbacks. The returned object is run through Clamped after being
        // filled.
        var d = new SettlerCaps52_2();
        return new SettlerCaps52_2
        {
            Village = _village?.Value ?? d.Village,
            Steading = _steading?.Value ?? d.Steading,
            Outpost = _outpost?.Value ?? d.Outpost,
            Swamp = _swamp?.Value ?? d.Swamp,
            Mountain = _mountain?.Value ?? d.Mountain,
            Mistlands = _mistlands?.Value ?? d.Mistlands
        }.Clamped();
    }
}
