/*
 * Binds the two admin-only settings for the world check map: its size in pixels and the half-size
 * of a place's marker.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Game.World44
{
    // P-VAMP-44: vg world check's map size, Admin-configurable knobs.
    internal static class Config44World
    {
        internal static ConfigEntry<int> MapSize;
        internal static ConfigEntry<int> MarkerSize;

        private static ConfigDescription Admin(string text, AcceptableValueBase range)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            // Width and height, limited by the acceptable range to 256 through 8192 pixels.
            MapSize = cfg.Bind("WorldCheck", "MapSize", 2048,
                Admin("P-VAMP-44: width and height in pixels of the world map vg world " +
                      "check writes next to the world file (<world>.vg_worldcheck.png; the whole " +
                      "world, north up). Bigger takes longer (the server samples every pixel's " +
                      "biome, spread over frames).",
                      new AcceptableValueRange<int>(256, 8192)));
            // Per the description, 0 means automatic: a 2048 map gives 2048 / 256 = 8, and a 256
            // map gives 1, which is raised to 2.
            MarkerSize = cfg.Bind("WorldCheck", "MarkerSize", 0,
                Admin("P-VAMP-44: half-size in pixels of a place's marker on the world check map. " +
                      "0 = automatic (map size / 256, at least 2).",
                      new AcceptableValueRange<int>(0, 64)));
        }
    }
}
