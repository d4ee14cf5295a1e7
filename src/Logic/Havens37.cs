using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    public static class Havens37
    {
        /// <summary>The marble coffin, the only tier 3 coffin.</summary>
        public const string MarbleCoffin = "VG_Coffin_BlackMarble";

        /// <summary>The day shutter.</summary>
        public const string Shutter = "VG_Shutter";

        /// <summary>The ZDO key the armed coffin's tier (0..3) is remembered under.</summary>
        public const string RpcCoffinTier = "VG_CoffinTier";

        /// <summary>Whether stored blood spoils.</summary>
        public const bool BloodSpoils = false;

        /// <summary>Tier a placed piece carries: 0 = not a coffin, else 1 wood, 2 stone, 3 marble.</summary>
        public static int Tier(string prefab, bool isCoffin)
        {
            if (string.IsNullOrEmpty(prefab) || !isCoffin) return 0;

            // Strips "(Clone)", which Unity appends to instantiated objects, so a placed copy
            // matches its prefab name.
            var p = prefab.Replace("(Clone)", "").Trim();
            if (p == MarbleCoffin) return 3;
            // Any other coffin counts as stone unless its name contains "wood" in any case.
            return p.IndexOf("wood", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 2;
        }

        public struct Bonus
        {
            public float TorporCut;
            public float MistCut;
            public float RestedMinutes;

            public Bonus(float torpor, float mist, float rested)
            {
                TorporCut = torpor;
                MistCut = mist;
                RestedMinutes = rested;
            }
        }

        /// <summary>
        /// Indexed by tier, so slot 0 is the no-bonus entry for a non-coffin.
        /// </summary>
        public static Bonus[] DefaultBonuses() => new[]
        {
            new Bonus(0f, 0f, 0f), new Bonus(0.15f, 0.10f, 5f),
            new Bonus(0.30f, 0.20f, 10f), new Bonus(0.45f, 0.30f, 15f),
        };

        public static string Format(Bonus[] b)
        {
            var parts = new List<string>();
            // Starts at tier 1 because tier 0 is never written and Parse never accepts it. Cuts
            // print as percents, so tier 1 prints "1=15/10/5".
            for (var t = 1; t < b.Length; t++)
                parts.Add(t + "=" + F(b[t].TorporCut * 100f) + "/" + F(b[t].MistCut * 100f)
                          + "/" + F(b[t].RestedMinutes));
            return string.Join(",", parts.ToArray());
        }

        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses "1=15/10/5,2=30/20/10,3=45/30/15" (torpor%/mist%/bonus-minutes) over the
        /// defaults; an unreadable entry is reported and that tier keeps its default.
        /// </summary>
        public static Bonus[] Parse(string text, List<string> errors)
        {
            var b = DefaultBonuses();
            foreach (var raw in (text ?? "").Split(','))
            {
                var e = raw.Trim();
                if (e.Length == 0) continue;
                var eq = e.IndexOf('=');
                var parts = eq > 0 ? e.Substring(eq + 1).Split('/') : new string[0];
                // A failed check leaves that tier at its default, and a later valid entry for the
                // same tier overwrites an earlier one. The 95% ceiling matches Clamp01, so a cut
                // never removes the whole duration.
                if (eq <= 0 || parts.Length != 3 || !int.TryParse(e.Substring(0, eq).Trim(), out var t)
                    || t < 1 || t > 3 || !TryF(parts[0], out var torpor) || !TryF(parts[1], out var mist)
                    || !TryF(parts[2], out var rested) || torpor < 0 || torpor > 95 || mist < 0 || mist > 95
                    || rested < 0)
                {
                    errors?.Add($"[Havens] CoffinBonuses: '{e}' is not tier=torpor%/mist%/minutes (tier 1-3, percents 0-95)");
                    continue;
                }
                b[t] = new Bonus(torpor / 100f, mist / 100f, rested);
            }
            return b;
        }

        private static bool TryF(string s, out float v) =>
            float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v);

        /// <summary>Tier 0 or out of range = no bonus.</summary>
        public static Bonus Of(Bonus[] table, int tier) =>
            table != null && tier > 0 && tier < table.Length ? table[tier] : new Bonus(0f, 0f, 0f);

        /// <summary>Awake gap with the tier cut applied; never negative.</summary>
        public static float WakeSeconds(float baseSeconds, Bonus b)
        {
            // Example: 600 seconds at tier 3 (0.45 cut) gives 330; a negative base gives 0.
            return Math.Max(0f, baseSeconds) * (1f - Clamp01(b.TorporCut));
        }

        /// <summary>Cloud duration with the tier cut; a negative base never yields negative.</summary>
        public static float MistMinutes(float baseMinutes, Bonus b)
        {
            // Example: 10 minutes at tier 2 (0.20 cut) gives 8.
            return Math.Max(0f, baseMinutes) * (1f - Clamp01(b.MistCut));
        }

        /// <summary>
        /// NaN reads as no cut, and the 0.95 ceiling keeps at least 5% of the base.
        /// </summary>
        private static float Clamp01(float f) =>
            float.IsNaN(f) ? 0f : Math.Max(0f, Math.Min(0.95f, f));

        /// <summary>True when the shutter is closed (door state 0).</summary>
        public static bool ShutterBlocksSun(int doorState) => doorState == 0;
    }
}
