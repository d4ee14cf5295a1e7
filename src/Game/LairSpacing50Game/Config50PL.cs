/*
 * Binds four admin-only distance settings, each a float from 0 to 5000 m with a default of 2000,
 * under one section of the given config file. Settings then copies their current values into a new
 * LairSpacingSettings50. Bind has to run first for live values to be read; until then every entry
 * is null and Settings falls back to 2000 for each distance.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic;

namespace ZaltaVel.Game.LairSpacing50Game
{
    // P-VAMP-50 The four settings, in the "LairSpacing" section, one key per kind of place, all IsAdminOnly and
    // read together into one settings object.
    internal static class Config50PL
    {
        /// <summary>
        /// Null until Bind runs; Settings guards each one with a null check.
        /// </summary>
        internal static ConfigEntry<float> FromDungeons, FromForts, FromBossAltars, FromZenmeniaPlaces;

        /// <summary>
        /// Every entry built through this helper carries the IsAdminOnly flag, along with its help
        /// text and its accepted range.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            FromDungeons = cfg.Bind("LairSpacing", "FromDungeons", 2000f, Admin(
                "P-VAMP-50: minimum distance in metres between an elder lair (Enoch, Irad, Zillah, their gate copies and fallbacks) "
                + "and any vanilla dungeon or cave (burial chambers, sunken crypts, frost caves, infested mines, Ashlands putrid holes, "
                + "Hildir's dungeons, troll and bear caves). The lairs are placed first; dungeons placed later keep out of the circle. "
                + "0 = off. New worlds only.", new AcceptableValueRange<float>(0f, 5000f)));
            FromForts = cfg.Bind("LairSpacing", "FromForts", 2000f, Admin(
                "P-VAMP-50: minimum distance in metres between an elder lair and any vanilla fort (Charred Fortresses, Mörkhalla's fort, "
                + "Hildir's plains fortress, the Ashlands fortress ruins). 0 = off. New worlds only.", new AcceptableValueRange<float>(0f, 5000f)));
            FromBossAltars = cfg.Bind("LairSpacing", "FromBossAltars", 2000f, Admin(
                "P-VAMP-50: minimum distance in metres between an elder lair and any vanilla boss altar location (Eikthyr to Fader, "
                + "the Queen's dungeon, the Deep North boss room). 0 = off. New worlds only.", new AcceptableValueRange<float>(0f, 5000f)));
            FromZenmeniaPlaces = cfg.Bind("LairSpacing", "FromZenmeniaPlaces", 2000f, Admin(
                "P-VAMP-50: minimum distance in metres between an elder lair and every other Blóðætt place: the other lairs, the boss "
                + "lairs, Hafgufa's reef, town sites, settlements, camps, the Second Forge and the sky islands. Places generated after the "
                + "lairs keep out of the circle too. 0 = off. New worlds only.", new AcceptableValueRange<float>(0f, 5000f)));
        }

        /// <summary>
        /// A new object is built on each call, so a caller that keeps one holds a snapshot. A
        /// missing entry gives 2000f, the same as the bound default, so the result does not depend
        /// on whether Bind has run.
        /// </summary>
        internal static LairSpacingSettings50 Settings()
        {
            return new LairSpacingSettings50
            {
                FromDungeons = FromDungeons?.Value ?? 2000f,
                FromForts = FromForts?.Value ?? 2000f,
                FromBossAltars = FromBossAltars?.Value ?? 2000f,
                FromZenmenia = FromZenmeniaPlaces?.Value ?? 2000f
            };
        }
    }
}
