namespace ZaltaVel.Game
{
    /// <summary>
    /// PLAN-0.55.13 stage S7 — the sea altar (sub-step 3.2), the hunter lose-check
    /// (P-VAMP-26 2.5) and the three-mark progression sketch (5.1) are config-free:
    /// no BepInEx entries of their own. <see cref="VgConfig24S"/> holds the sea-boss
    /// spawn/torpor numbers. Empty class kept as the stage's config home (so a later
    /// option does not have to re-create the file wiring).
    /// </summary>
    internal static class VgConfig26S7
    {
        /// <summary>
        /// Binds nothing. The sea-boss spawn and torpor numbers are in VgConfig24S.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
        }
    }
}
