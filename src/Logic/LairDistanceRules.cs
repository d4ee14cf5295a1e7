/*
 * Replaces a configured minimum lair distance with the band minimum only when it still sits within
 * Tolerance of the old shipped default for that location. Edits away from that default are kept.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// An exact shipping default is deliberately overwritten. A single float
    /// tolerance covers float/text round trips without clobbering real edits.
    /// </summary>
    public static class LairDistanceRules
    {
        public const float Tolerance = 0.5f;

        /// <summary>
        /// Keys are matched case-sensitively, so a location spelled any other way has no old
        /// default.
        /// </summary>
        public static readonly Dictionary<string, float> OldDefaults =
            new Dictionary<string, float>(StringComparer.Ordinal)
            {
                { "Eikthyrnir", 3000f },
                { "GDKing", 4500f },
                { "Dragonqueen", 6000f },
                { "Hildir_crypt", 4500f },
                { "Hildir_cave", 6000f }
            };

        public static float? OldDefault(string location)
        {
            float value;
            // A null or unlisted location yields null, which makes EffectiveMin keep the
            // configured value.
            return location != null && OldDefaults.TryGetValue(location, out value)
                ? (float?)value
                : null;
        }

        public static float EffectiveMin(
            string location, float configured, float bandMin, out bool replaced)
        {
            return EffectiveMin(configured, OldDefault(location), bandMin, out replaced);
        }

        public static float EffectiveMin(
            float configured, float? oldDefault, float bandMin, out bool replaced)
        {
            // Example: GDKing configured at 4500.2 with bandMin 5000 is replaced and returns 5000,
            // while 4600 is kept. No replacement is made when the old default already equals
            // bandMin within 0.5.
            replaced = oldDefault.HasValue
                && Math.Abs(configured - oldDefault.Value) < Tolerance
                && Math.Abs(oldDefault.Value - bandMin) >= Tolerance;
            return replaced ? bandMin : configured;
        }
    }
}
