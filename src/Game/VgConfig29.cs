using BepInEx.Configuration;
using UnityEngine;

namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-29: the admin vampire panel — a key that opens the same board
    /// as the console command <c>vg panel</c>. A client setting, not synced.
    /// </summary>
    internal static class VgConfig29
    {
        internal static ConfigEntry<KeyboardShortcut> PanelKey;

        internal static void Bind(ConfigFile cfg)
        {
            // Uses a plain string description with no admin-only flag, so this stays a per-client
            // setting. KeyCode.None means no key, and the server still checks admin rights when
            // the panel opens.
            PanelKey = cfg.Bind("AdminPanel", "Key", new KeyboardShortcut(KeyCode.None),
                "P-VAMP-29 1.2: a key that opens the admin vampire panel, the same as typing "
                + "'vg panel' in the console (the server still checks that you are an admin). "
                + "Default: none (use the console command). Client setting, not synced.");
        }
    }
}
