using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-25 §2.1: binds no options of its own.
    /// </summary>
    internal static class VgConfig25C
    {
        /// <summary>
        /// Binds nothing; calling it has no effect.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
