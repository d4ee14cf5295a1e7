using BepInEx.Configuration;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Game.Village51;

/// <summary>Settlement growth (P-VAMP-53): a kit settlement adds small annexes over
/// the in-game days, and finds its work spots round it.</summary>
internal static class Config53_3
{
    /// <summary>
    /// Annexes and work spots keep their settings in two separate sections.
    /// </summary>
    private const string AnnexSection = "Annexes";
    private const string WorkSection = "WorkSpots";

    /// <summary>
    /// Null until Bind runs. The properties then use the same defaults as the bindings (true, 3, 4,
    /// true, 100), so keep both in step.
    /// </summary>
    private static ConfigEntry<bool>? _annexes;
    private static ConfigEntry<int>? _days, _cap;
    private static ConfigEntry<bool>? _work;
    private static ConfigEntry<float>? _radius;

    private static ConfigDescription Admin(string text, AcceptableValueBase? range = null) =>
        new(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

    internal static void Bind(ConfigFile cfg)
    {
        _annexes = cfg.Bind(AnnexSection, "Enabled", true, Admin(
            "P-VAMP-53: settlements add small annexes (a lean-to, a porch, a store) to the backs of their " +
            "kit houses over the in-game days, built piece by piece by the server."));
        // Days are counted from when the houses are built. At 3 days with a cap of 4, annexes come
        // on days 3, 6, 9 and 12.
        _days = cfg.Bind(AnnexSection, "DaysPerAnnex", 3, Admin(
            "P-VAMP-53: in-game days between one annex and the next in a settlement " +
            "(counted from when its houses are built).", new AcceptableValueRange<int>(1, 100)));
        // This is capped again at one per house, so a settlement with 3 kit houses adds at most 3
        // annexes even at a cap of 4.
        _cap = cfg.Bind(AnnexSection, "MaxPerSettlement", 4, Admin(
            "P-VAMP-53: most annexes a settlement adds (one per house at most; 0 = none).",
            new AcceptableValueRange<int>(0, 20)));
        // Any kind of work spot not found within AreaRadius keeps the settlement's old spot.
        _work = cfg.Bind(WorkSection, "Enabled", true, Admin(
            "P-VAMP-53: when a settlement is generated the server looks round it for its lumber, hunting," +
            " fishing and mining spots by real trees, open ground, water and rock, and marks each with " +
            "a prop; a kind it cannot find uses the settlement's old spot."));
        _radius = cfg.Bind(WorkSection, "AreaRadius", 100f, Admin(
            "P-VAMP-53: how far from a settlement's centre its work spots may be, metres.",
            new AcceptableValueRange<float>(40f, 250f)));
    }

    /// <summary>Is the annexes pass on (default on)?</summary>
    internal static bool AnnexesOn => _annexes?.Value ?? true;

    /// <summary>The days between two annexes (clamped)</summary>
    internal static int DaysPerAnnex => Settle53_3.ClampDays(_days?.Value ?? 3);

    /// <summary>The most annexes a settlement may add (clamped)</summary>
    internal static int MaxPerSettlement => Settle53_3.ClampCap(_cap?.Value ?? 4);

    /// <summary>Is the work spot search on (default on)?</summary>
    internal static bool WorkSpotsOn => _work?.Value ?? true;

    /// <summary>How far from the centre work spots may be (clamped)</summary>
    internal static float AreaRadius => Settle53_3.ClampRadius(_radius?.Value ?? 100f);
}
