/*
 * Holds the configurable key that stops a running photo booth and checks whether it is pressed
 * through Config92ui.
 */
using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Game.Catalogue92ui;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.Photo94;

// P-VAMP-94 (admin): the key that stops a running photo booth. None disables
// the key.
internal static class Config94photo
{
    internal const string Section = "PhotoBooth";

    internal static ConfigEntry<KeyCode> StopKey;

    internal static void Bind(ConfigFile cfg)
    {
        StopKey = cfg.Bind(Section, "StopKey", KeyCode.F3,
            "P-VAMP-94: key that stops a running photo booth (vg photo; admins only; local). The design "
            + "being photographed is removed first, and the time, weather and HUD come back. vg photo "
            + "resume goes on later. None = only vg photo stop.");
    }

    /// <summary>
    /// Falls back to F3, the bound default, while StopKey is still null before Bind has run.
    /// </summary>
    internal static KeyCode Key { get { return StopKey != null ? StopKey.Value : KeyCode.F3; } }

    internal static bool Down()
    {
        return Config92ui.Down(Key);
    }

    /// <summary>
    /// None shows as a dash instead of asking Config92ui for a name.
    /// </summary>
    internal static string KeyName { get { return Key == KeyCode.None ? "-" : Config92ui.Name(Key); } }
}
