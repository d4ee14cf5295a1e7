namespace ZaltaVel.Game
{
    /// <summary>
    /// PLAN-0.55.13 stage S8 — binds no options of its own. Empty class kept as the
    /// stage's config home so a later option does not re-create the file wiring.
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
