namespace ZaltaVel.Game
{
    /// <summary>
    /// P-VAMP-30: the emptied final-death remains — ash, dust, and the crumbling
    /// body — disappear after a while when their inventory ends up empty.
    /// </summary>
    internal static class VgConfig30
    {
        internal static BepInEx.Configuration.ConfigEntry<float> EmptyPileMinutes;

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            // Counted in game minutes, from 0 to 600. It only applies to remains whose inventory
            // ends up empty; remains with items behave as a vanilla tombstone.
            EmptyPileMinutes = cfg.Bind("FinalDeath", "EmptyPileMinutes", 10f,
                new BepInEx.Configuration.ConfigDescription(
                    "P-VAMP-30 1.5: a final death with an empty inventory still leaves the ash pile (or dust, or the crumbling body); "
                    + "it disappears after this many minutes of game time (default 10). A pile with items is a vanilla tombstone.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 600f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
