using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-25 §1.2–§1.4: binds no options of its own.
    /// </summary>
    internal static class VgConfig25T
    {
        /// <summary>
        /// Binds nothing; calling it has no effect.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
