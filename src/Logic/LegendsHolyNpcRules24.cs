/*
 * Moves a holy-class setting still equal to the old default onto the new default, and picks the
 * spirit amount for an NPC hit, never below zero.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic
{
    public static class LegendsHolyNpcRules24
    {
        public const string DefaultHolyClasses = "Priest, Valkyrie, Shaman";
        public const string OldDefaultHolyClasses = "Priest, Valkyrie";

        public static string UpgradeHolyClasses(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            var unknown = new List<string>();
            var ids = LegendsClasses.ParseList(value, unknown);
            // Comparison is by parsed set, so reordered names still match the old default; any
            // unrecognized name keeps the value unchanged.
            bool oldDefault = unknown.Count == 0 && ids.SetEquals(
                LegendsClasses.ParseList(OldDefaultHolyClasses, null));
            return oldDefault ? DefaultHolyClasses : value;
        }

        public static float NpcSpirit(LegendsHitKind kind, float total, float spirit)
        {
            return kind == LegendsHitKind.WholeHoly
                ? Math.Max(0f, total)
                : Math.Max(0f, spirit);
        }
    }
}
