using BepInEx.Configuration;
using UnityEngine;
using ZaltaVel.Logic.Catalogue92;

namespace ZaltaVel.Game.Catalogue92ui
{
    /// <summary>
    /// P-VAMP-92 house catalogue - the local configs. Clients and the
    /// server each read their own copy of the file.
    ///
    /// They sit under [HouseCatalogue].
    /// </summary>
    internal static class Config92ui
    {
        /// <summary>
        /// Null until Bind. The getters below then fall back to: no key, Flatten on, 0.3 m,
        /// PlaceAnyway on, 300 pieces.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;
        internal static ConfigEntry<bool> Flatten;
        internal static ConfigEntry<float> FlattenThreshold;
        internal static ConfigEntry<bool> PlaceAnyway;
        internal static ConfigEntry<int> LightPreviewPieces;

        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            // Admin-only whichever side reads the file, so the config menu
            // hides it from a player.
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // BackQuote is the default key.
            Key = cfg.Bind("HouseCatalogue", "Key", KeyCode.BackQuote,
                new ConfigDescription("P-VAMP-92: key that opens and closes the house catalogue (admins only; local). " +
                "BackQuote = the key left of 1, under Esc, on every keyboard layout (½ on a Danish keyboard, ` on a US one; P-VAMP-93). " +
                "Q and E change the tab, the mouse wheel scrolls, Esc closes. None = no key."));

            Flatten = cfg.Bind("HouseCatalogue", "Flatten", true,
                Admin("P-VAMP-92: when an admin places a catalogue design, the ground under it is levelled to " +
                      "the design's base, but only where it differs by more than FlattenThreshold. P-VAMP-93: the " +
                      "edge of the levelled ground is smoothed into the ground around it (a 3 m band). " +
                      "Off = the ground is never changed."));

            // The range keeps a settings UI between 0 and 10 m.
            FlattenThreshold = cfg.Bind("HouseCatalogue", "FlattenThreshold", 0.3f,
                Admin("P-VAMP-92: metres. A 1 m square of ground under a placed design is levelled only when " +
                      "its height differs from the design's base by more than this (0 to 10).",
                      new AcceptableValueRange<float>(0f, 10f)));

            PlaceAnyway = cfg.Bind("HouseCatalogue", "PlaceAnyway", true,
                Admin("P-VAMP-92: trees, stumps and rocks inside a design flash red and block placing. " +
                      "On = a second click on the same spot places it and the server removes those trees, " +
                      "stumps and rocks (only inside the design; never anything a player built; P-VAMP-93). " +
                      "Off = they must be cleared first."));

            // P-VAMP-92: while a design is being placed the client draws only
            // its outline when it has more than this many pieces (0 = always
            // the outline).
            LightPreviewPieces = cfg.Bind("HouseCatalogue", "LightPreviewPieces", 300,
                new ConfigDescription("P-VAMP-92: designs with more pieces than this show only their outline box " +
                                      "while you place them, not every piece (faster). 0 = always the outline (local).",
                                      new AcceptableValueRange<int>(0, 5000)));
        }

        internal static KeyCode KeyValue
        {
            // Before Bind there is no key, so nothing opens the window.
            get { return Key == null ? KeyCode.None : Key.Value; }
        }

        /// Valheim's keys (ZInput) where the game is running; the Unity
        /// keyboard otherwise.
        internal static bool Down(KeyCode key)
        {
            // None is never down, whichever input reads it.
            if (key == KeyCode.None) return false;
            // ZInput is used only for keys it accepts. A throw or an unknown key falls back to
            // Unity's Input.
            try { if (ZInput.instance != null && ZInput.IsKeyCodeValid(key)) return ZInput.GetKeyDown(key, false); }
            catch { }
            return Input.GetKeyDown(key);
        }

        /// The key's name as Valheim shows it, for the hints.
        internal static string Name(KeyCode key)
        {
            try
            {
                string n = ZInput.instance != null ? ZInput.KeyCodeToDisplayName(key) : null;
                // A name still starting with '$' is an unlocalized token, so the enum name is used
                // instead.
                if (!string.IsNullOrEmpty(n) && n[0] != '$') return n;
            }
            catch { }
            return key.ToString();
        }

        internal static bool FlattenOn
        {
            // On before Bind.
            get { return Flatten == null || Flatten.Value; }
        }

        internal static float Threshold
        {
            // The same clamp as the bind's range (Flatten92.ClampThreshold),
            // for a UI that wrote an unchecked value to the file.
            get { return Flatten92.ClampThreshold(FlattenThreshold != null ? FlattenThreshold.Value : 0.3f); }
        }

        internal static bool AnywayOn
        {
            get { return PlaceAnyway == null || PlaceAnyway.Value; }
        }

        internal static int LightLimit
        {
            // A negative value counts as 0, which means always the outline.
            get { return LightPreviewPieces == null ? 300 : Mathf.Max(0, LightPreviewPieces.Value); }
        }
    }
}
