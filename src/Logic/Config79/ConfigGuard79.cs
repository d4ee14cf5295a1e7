/*
 * Builds log wording for config problems: ConfigGuard79 names where a partly failed section read
 * stopped and flags a bad range, and NdExecute79 writes one summary line about ability types
 * lacking their own Execute().
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Config79
{
    // Wording for config sections whose read failed part-way, and a check for
    // a range whose min is not below its max.
    public static class ConfigGuard79
    {
        public static bool IsBroken<T>(T min, T max) where T : IComparable
        {
            // Equal bounds count as broken: (5, 5) and (6, 5) return true, (4, 5) returns false.
            return min.CompareTo(max) >= 0;
        }

        public static string SettingName(string section, string key)
        {
            return string.IsNullOrEmpty(key) ? "an unknown setting" : "[" + section + "] " + key;
        }

        public static string StoppedAfter(string section, string key)
        {
            // An empty key means the read failed before any setting of the section succeeded.
            return string.IsNullOrEmpty(key)
                ? "it failed at its first setting; all its settings use their defaults"
                : "it stopped after setting " + SettingName(section, key)
                  + ": the next setting of this part failed, and this part's later settings use their defaults";
        }
    }

    public static class NdExecute79
    {
        public static string InheritsLine(IEnumerable<string> typeNames, bool baseWatched)
        {
            // Null and empty names are dropped before counting and sorted ordinally, so ["b", "",
            // "A"] reports 2 types as "A, b".
            var names = (typeNames ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.Ordinal).ToList();
            return "NorseDemigods: " + names.Count + " ability type(s) have no Execute() of their own (" + string.Join(", ", names) + "); "
                + (baseWatched ? "they run DemigodAbility.Execute(), which is watched, so they still reveal like the others."
                               : "DemigodAbility.Execute() is abstract here, so they are skipped.");
        }
    }
}
