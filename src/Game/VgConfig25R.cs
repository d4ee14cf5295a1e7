using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-25 §1.1/§1.6: the clan race destruction feature; binds no options of its own.
    /// </summary>
    internal static class VgConfig25R
    {
        /// <summary>
        /// Binds nothing; calling it has no effect.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
