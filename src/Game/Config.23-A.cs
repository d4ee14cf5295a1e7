/*
 * Bind has no body statements and adds nothing to the file.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game
{
    internal static class VgConfig23A
    {
        internal static void Bind(ConfigFile cfg)
        {
        }
    }
}
