namespace ZaltaVel.Game
{
    /// <summary>
    /// Binds no options of its own. Empty class kept as the
    /// config home so a later option does not re-create the file wiring.
    /// </summary>
    internal static class VgConfig26S8
    {
        /// <summary>
        /// Binds nothing; calling it has no effect.
        /// </summary>
        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
        }
    }
}
