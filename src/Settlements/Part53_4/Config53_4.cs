/*
 * Holds the admin-only refugee settings as BepInEx config entries and exposes them as static
 * properties. Bind must run once to create the entries. Until then every getter returns its
 * built-in default, so the properties can be read before binding without a null error.
 */
using BepInEx.Configuration;

namespace ZaltaVel.Settlements.Part53_4
{
    // P-VAMP-53.4: refugee settings. Admin-only.
    // Distances are untuned first guesses.
    internal static class Config53_4
    {
        internal const string Section = "Refugees";

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _maxDistance, _walkSpeed;
        private static ConfigEntry<float> _wanderMin, _wanderMax;

        /// <summary>
        /// A missing entry counts as enabled, so refugees are on before Bind runs.
        /// </summary>
        internal static bool RefugeesOn { get { return _enabled == null || _enabled.Value; } }
        /// <summary>
        /// Each fallback matches the default Bind registers, so MaxDistance reads 3000 whether or
        /// not the entry exists yet.
        /// </summary>
        internal static float MaxDistance { get { return _maxDistance?.Value ?? 3000f; } }
        internal static float WalkSpeed { get { return _walkSpeed?.Value ?? 1.5f; } }
        internal static float WanderMin { get { return _wanderMin?.Value ?? 60f; } }
        internal static float WanderMax { get { return _wanderMax?.Value ?? 140f; } }

        /// <summary>
        /// Marks every setting admin-only through ConfigurationManagerAttributes; range stays null
        /// when a setting has no limits, as for Enabled.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        internal static void Bind(ConfigFile cfg)
        {
            _enabled = cfg.Bind(Section, "Enabled", true, Admin(
                "P-VAMP-53: when a settlement falls (Bloodreavers take it, or an admin hands it over "
                + "while people live there), its surviving settlers walk to the nearest friendly "
                + "settlement with free beds; when none has room they scatter as wanderers anyone can recruit."));
            // The range keeps MaxDistance between 100 and 10000 metres.
            _maxDistance = cfg.Bind(Section, "MaxDistance", 3000f, Admin(
                "P-VAMP-53: the farthest a refugee walks to a new home, metres. Untuned.",
                new AcceptableValueRange<float>(100f, 10000f)));
            _walkSpeed = cfg.Bind(Section, "WalkSpeed", 1.5f, Admin(
                "P-VAMP-53: metres per second for the walk time of a refugee nobody sees (the server puts it on its spot then). Untuned.",
                new AcceptableValueRange<float>(0.5f, 10f)));
            // WanderMin and WanderMax each get their own range, 20 to 500 and 20 to 1000, and
            // nothing here compares one with the other.
            _wanderMin = cfg.Bind(Section, "WanderMin", 60f, Admin(
                "P-VAMP-53: wanderers scatter at least this far from the fallen settlement, metres. Untuned.",
                new AcceptableValueRange<float>(20f, 500f)));
            _wanderMax = cfg.Bind(Section, "WanderMax", 140f, Admin(
                "P-VAMP-53: wanderers scatter at most this far from the fallen settlement, metres. Untuned.",
                new AcceptableValueRange<float>(20f, 1000f)));
        }
    }
}
