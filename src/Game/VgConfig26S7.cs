namespace ZaltaVel.Game
{
    /// <summary>
    /// The sea altar, the hunter lose-check
    /// and the three-mark progression sketch are config-free:
    /// no BepInEx entries of their own. <see cref="VgConfig24S"/> holds the sea-boss
    /// spawn/torpor numbers. Empty class kept as their config home (so a later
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
