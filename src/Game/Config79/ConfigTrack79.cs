using System.Linq;
using BepInEx.Configuration;

namespace ZaltaVel.Game.Config79
{
    // Read-only access to the definitions held by this module's config file.
    internal static class ConfigTrack79
    {
        private static ConfigFile _cfg;

        /// <summary>
        /// Must run before KeyCount and KeyAt; until then they return 0 and null.
        /// </summary>
        internal static void Install(ConfigFile cfg) { _cfg = cfg; }

        // Number of definitions the file holds. The read is wrapped, so a
        // failure reads as zero rather than throwing.
        internal static int KeyCount()
        {
            try { return _cfg?.Keys.Count ?? 0; }
            catch { return 0; }
        }

        // The definition at a position. Wrapped like KeyCount: a negative
        // index, an out-of-range index and a failing read all give null.
        internal static ConfigDefinition KeyAt(int index)
        {
            // ElementAtOrDefault gives null for an index past the end.
            try { return index >= 0 ? _cfg?.Keys.ElementAtOrDefault(index) : null; }
            catch { return null; }
        }
    }
}
