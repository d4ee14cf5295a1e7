using System;

namespace ZaltaVel.Logic
{
    public static class GodRules
    {
        /// <summary>
        /// The one god a vampire may serve; any other patron is removed on
        /// the embrace.
        /// </summary>
        public const string Loki = "Loki";

        /// <summary>
        /// Holy water is allowed only to a character with a patron, within
        /// shrine range, whose patron tier is at least the minimum tier.
        /// </summary>
        public static bool ShrineHolyWaterAllowed(
            float distanceToNearestShrine, float shrineRange,
            int patronTier, int minTier = 3, bool hasPatron = true)
        {
            return hasPatron
                && distanceToNearestShrine <= shrineRange
                && patronTier >= minTier;
        }

        public static bool VampireMayServe(string god)
        {
            // Case-insensitive, so "loki" qualifies; null never matches.
            return string.Equals(god, Loki, StringComparison.OrdinalIgnoreCase);
        }

        public static bool RemovePatronOnEmbrace(string currentPatron)
        {
            // An empty patron has nothing to remove, and Loki is kept.
            return !string.IsNullOrEmpty(currentPatron) && !VampireMayServe(currentPatron);
        }
    }
}
