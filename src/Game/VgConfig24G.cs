using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// Binds no options of its own.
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
