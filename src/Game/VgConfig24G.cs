using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// PLAN-0.55.5 sub-step 7d (review point 12): binds no options of its own.
    /// </summary>
    internal static class VgConfig24G
    {
        /// <summary>
        /// Binds nothing; calling it has no effect.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
