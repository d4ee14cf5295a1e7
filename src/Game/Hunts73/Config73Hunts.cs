/*
 * Declares the four admin-only BloodHunts config entries and turns the EssenceLimits text into a
 * per-generation jar table. Bind must run before the entries hold values; until then LimitOn and
 * PointsOn report true and Table falls back to the default text. Table caches the parsed array
 * keyed by its source text, so parsing and the warning about skipped pairs happen once per
 * distinct value.
 */
using BepInEx.Configuration;
using ZaltaVel.Logic.Hunts73;

namespace ZaltaVel.Game.Hunts73
{
    /// <summary>P-VAMP-73: Blood Hunts (four keys in the BloodHunts section).</summary>
    internal static class Config73Hunts
    {
        internal static ConfigEntry<bool> LimitByGeneration;
        internal static ConfigEntry<bool> SeasonPoints;
        internal static ConfigEntry<string> EssenceLimits;
        internal static ConfigEntry<float> KillCreditRange;

        /// <summary>
        /// Marks the entry admin-only for the configuration manager; a null range leaves the value
        /// unconstrained.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            ConfigurationManagerAttributes attributes = new ConfigurationManagerAttributes();
            attributes.IsAdminOnly = true;
            return new ConfigDescription(text, range, attributes);
        }

        internal static void Bind(ConfigFile cfg)
        {
            LimitByGeneration = cfg.Bind("BloodHunts", "LimitByGeneration", true,
                Admin("P-VAMP-73: how many of Vampirizm's blood essence jars of each kind a vampire may drink depends on the generation (EssenceLimits). "
                    + "A drink past the limit is refused with a message; a jar the server sees drunk past it anyway is taken back. false = Vampirizm's own limit (10 of each kind) for everyone."));
            EssenceLimits = cfg.Bind("BloodHunts", "EssenceLimits", "2:10,3:10,4:9,5:9,6:8,7:8,8:7,9:7,10:6,11:5,12:5,13:4",
                Admin("P-VAMP-73 (untuned): jars of each essence kind per generation, gen:jars pairs (0 to 10; Vampirizm never allows more than 10). A seat holder drinks as many as the best generation listed. A generation not listed keeps its default; the 1st is as the 2nd."));
            SeasonPoints = cfg.Bind("BloodHunts", "SeasonPoints", true,
                Admin("P-VAMP-73: a Blood Hunt target that dies to the hunting vampire raises a season feat ([Seasons] PointsBloodHunt while a season runs) and the first hunt opens the codex page Blood Hunts. false = hunts give no season points and open no page."));
            // Held between 0 and 1000 metres by the acceptable range.
            KillCreditRange = cfg.Bind("BloodHunts", "KillCreditRange", 60f,
                Admin("P-VAMP-73 (untuned): a hunt target's death counts for the hunting vampire only when the vampire is alive and this near (metres) where it fell. 0 = anywhere.",
                    new AcceptableValueRange<float>(0f, 1000f)));
        }

        private static string _tableText;
        /// <summary>
        /// Holds the default table until the first parse; _tableText starts null, so the first
        /// Table call parses.
        /// </summary>
        private static int[] _table = EssenceLimits73.DefaultTable();

        /// <summary>The parsed, reported limit table, re-read only when the value text changes.</summary>
        internal static int[] Table()
        {
            // Before Bind the same default text is used.
            string text = EssenceLimits != null ? EssenceLimits.Value : "2:10,3:10,4:9,5:9,6:8,7:8,8:7,9:7,10:6,11:5,12:5,13:4";
            // Unchanged text returns the cached array without reparsing; callers share that array.
            if (text == _tableText) return _table;
            System.Collections.Generic.List<string> skipped = new System.Collections.Generic.List<string>();
            // Unusable pairs are reported into skipped, but the parsed table is kept anyway and
            // the text recorded, so the warning is logged once per value.
            _table = EssenceLimits73.Parse(text, null, skipped);
            _tableText = text;
            if (skipped.Count > 0)
            {
                Plugin.Log.LogWarning("[BloodHunts] EssenceLimits: " + string.Join("; ", skipped.ToArray()) + ". Now: " + EssenceLimits73.Format(_table));
            }
            return _table;
        }

        /// <summary>
        /// A null entry, as before Bind, counts as switched on.
        /// </summary>
        internal static bool LimitOn { get { return LimitByGeneration == null || LimitByGeneration.Value; } }
        internal static bool PointsOn { get { return SeasonPoints == null || SeasonPoints.Value; } }
    }
}
