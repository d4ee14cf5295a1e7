/*
 * Binds admin-only settings for how near and how far each of four home towns may sit from the
 * world centre, plus how far apart they must stay, and serves them to placement. The minimum and
 * maximum entries are stored per town key in two dictionaries. Band looks up a definition's town
 * there, falls back to the definition's own defaults where nothing is bound, and passes the pair
 * through HomeTowns60.ClampBand. Until Bind has run, Band and SpacingValue return only defaults.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ZaltaVel.Logic.HomeTowns60;

namespace ZaltaVel.Game.HomeTowns60Game
{
    // Admin-only, new worlds.
    internal static class Config60Towns
    {
        /// <summary>
        /// Null until Bind runs; SpacingValue covers that case.
        /// </summary>
        internal static ConfigEntry<float> Spacing;
        /// <summary>
        /// Keys are lower-case town names. They must equal HomeTownDef60.Town for Band to find a
        /// bound value.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> Mins = new Dictionary<string, ConfigEntry<float>>();
        private static readonly Dictionary<string, ConfigEntry<float>> Maxs = new Dictionary<string, ConfigEntry<float>>();

        /// <summary>
        /// Every entry gets a value range, which BepInEx enforces on the value, and an attribute
        /// object that marks it admin-only.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range)
            => new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        internal static void Bind(ConfigFile cfg)
        {
            // Minimum and maximum share the range 200 to 5000, so nothing here keeps the maximum
            // above the minimum. The 200-metre gap the descriptions promise is left to ClampBand,
            // which Band applies.
            Mins["midgard"] = cfg.Bind("HomeTowns", "MidgardMinDistance", 300f, Admin(
                "P-VAMP-60: the Human home town Midgard (inner Meadows) is no nearer than this to the world centre (metres). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));
            Maxs["midgard"] = cfg.Bind("HomeTowns", "MidgardMaxDistance", 1000f, Admin(
                "P-VAMP-60: Midgard is no farther than this from the world centre (metres; at least MinDistance + 200). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));

            Mins["nidavellir"] = cfg.Bind("HomeTowns", "NidavellirMinDistance", 600f, Admin(
                "P-VAMP-60: the Dvergar home town Nidavellir (Black Forest at the foot of the mountains) is no nearer than this to the world centre (metres). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));
            Maxs["nidavellir"] = cfg.Bind("HomeTowns", "NidavellirMaxDistance", 2000f, Admin(
                "P-VAMP-60: Nidavellir is no farther than this from the world centre (metres; at least MinDistance + 200). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));

            Mins["greenwood"] = cfg.Bind("HomeTowns", "GreenwoodMinDistance", 500f, Admin(
                "P-VAMP-60: the Trenta home town Greenwood (the Black Forest's edge) is no nearer than this to the world centre (metres). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));
            Maxs["greenwood"] = cfg.Bind("HomeTowns", "GreenwoodMaxDistance", 1500f, Admin(
                "P-VAMP-60: Greenwood is no farther than this from the world centre (metres; at least MinDistance + 200). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));

            Mins["alfheim"] = cfg.Bind("HomeTowns", "AlfheimMinDistance", 300f, Admin(
                "P-VAMP-60: the Alfar home town Alfheim (Meadows by the water) is no nearer than this to the world centre (metres). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));
            Maxs["alfheim"] = cfg.Bind("HomeTowns", "AlfheimMaxDistance", 1200f, Admin(
                "P-VAMP-60: Alfheim is no farther than this from the world centre (metres; at least MinDistance + 200). New worlds only.",
                new AcceptableValueRange<float>(200f, 5000f)));

            // Unlike the distances, spacing may go down to 0.
            Spacing = cfg.Bind("HomeTowns", "Spacing", 400f, Admin(
                "P-VAMP-60: the four race home towns keep at least this far apart (metres). New worlds only.",
                new AcceptableValueRange<float>(0f, 5000f)));
        }

        // The admin band of a definition, defaults where none is bound.
        internal static void Band(HomeTownDef60 d, out float min, out float max)
        {
            // A missing key or a null entry falls back to the definition's default. For example,
            // Midgard left at its bound defaults gives lo 300 and hi 1000 before clamping.
            var lo = Mins.TryGetValue(d.Town, out var a) && a != null ? a.Value : d.DefaultMinDistance;
            var hi = Maxs.TryGetValue(d.Town, out var b) && b != null ? b.Value : d.DefaultMaxDistance;
            HomeTowns60.ClampBand(lo, hi, out min, out max);
        }

        /// <summary>
        /// The 400 fallback matches the bound default, so an unbound entry behaves like a fresh
        /// config.
        /// </summary>
        internal static float SpacingValue => Spacing?.Value ?? 400f;
    }
}
