using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// The Mist Escape grave-impossible refund —
    /// when Mist Base is not transportable (or a grave cannot be made) and the items are
    /// lost, the vampire gets the escape cooldown back; the server accepts the refund only
    /// within this window after it granted the escape. Plus the TESTPLAN toggle that forces
    /// exactly this case.
    /// </summary>
    internal static class VgConfig24E
    {
        internal static ConfigEntry<float> MistGraveRefundWindowSeconds;
        internal static ConfigEntry<bool> MistGraveTestFailure;

        internal static void Bind(ConfigFile cfg)
        {
            // The accepted window is 1 to 600 seconds, counted from when the server granted the
            // escape. A refund is accepted at most once per escape.
            MistGraveRefundWindowSeconds = cfg.Bind("Mist", "GraveFailRefundWindowSeconds", 30f,
                Admin("When a Mist Escape's grave for portal-blocked items cannot be made (the items are "
                    + "lost), the vampire's client asks the server to refund the escape cooldown. The server "
                    + "accepts that only within this many seconds after it granted the escape, once per escape.",
                    new AcceptableValueRange<float>(1f, 600f)));
            // When true, every such grave fails, so the items are lost and the cooldown refund
            // runs. Keep it false outside tests.
            MistGraveTestFailure = cfg.Bind("Mist", "TestGraveFailure", false,
                Admin("TESTING ONLY (TESTPLAN P-VAMP-24 E). True = every mist grave for portal-blocked items "
                    + "is treated as impossible, so those items are LOST (with the full error line in the log) "
                    + "and a Mist Escape's cooldown is refunded. Keep false in play."));
        }

        private static ConfigDescription Admin(string text,
            AcceptableValueBase range = null) =>
            new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
