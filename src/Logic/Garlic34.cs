/*
 * Garlic stacks on a vampire rise while she is in a source and fall outside it, with the build
 * rate, decay rate and cap all read from a resistance curve. At interpolates that curve linearly
 * between its points, Cap rounds the interpolated maximum, and Step and Burst use both to move a
 * stack count. DamageTaken and DamageDealt turn the stack count into damage multipliers.
 * FormatCurve and ParseCurve convert the curve to and from text in the form
 * "resistance=build/wear/max", with points separated by commas. A null settings object is replaced
 * by defaults wherever one is taken.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// At a given resistance, Build scales how fast stacks grow, Wear scales how fast they decay,
    /// and Max caps the stack count.
    /// </summary>
    public struct GarlicCurvePoint
    {
        public float Resistance;
        public float Build;
        public float Wear;
        public float Max;
        public GarlicCurvePoint(float resistance, float build, float wear, float max)
        {
            Resistance = resistance;
            Build = build;
            Wear = wear;
            Max = max;
        }
    }

    public sealed class Garlic34Settings
    {
        public float TakenPercentPerStack = 1f;
        public float DealtPercentPerStack = 0.5f;
        public float BuildPerSecond = 2f;
        public float WearSecondsPerStack = 20f;
        public float PlantRadius = 4f;
        public float BiteStacks = 30f;
        public float RaiderStacks = 25f;
        public GarlicCurvePoint[] Curve = Garlic34.DefaultCurve();
    }

    /// <summary>Garlic stack build-up, decay and damage factors.</summary>
    public static class Garlic34
    {
        public const int MaxStacks = 100;
        public const float DefaultTakenPercent = 1f;
        public const float DefaultDealtPercent = .5f;
        public const float DefaultBuildPerSecond = 2f;
        public const float DefaultWearSecondsPerStack = 20f;
        public const float DefaultPlantRadius = 4f;
        public const float DefaultBiteStacks = 30f;
        public const float DefaultRaiderStacks = 25f;

        /// <summary>
        /// Each call returns a new array, so a caller may change it without affecting other
        /// callers.
        /// </summary>
        public static GarlicCurvePoint[] DefaultCurve()
        {
            return new[]
            {
                new GarlicCurvePoint(0f, 1f, 1f, 100f),
                new GarlicCurvePoint(15f, .4f, 1.6f, 89f),
                new GarlicCurvePoint(90f, .1f, 3f, 33f),
            };
        }

        /// <summary>
        /// The curve must be sorted by ascending resistance, as ParseCurve returns it. Below the
        /// first point the first point's values apply, and past the last point the last point's
        /// values apply. For example, resistance 50 on the default curve gives t = 35/75 ≈ 0.467,
        /// so Build ≈ 0.26, Wear ≈ 2.25 and Max ≈ 62.9, which Cap rounds to 63.
        /// </summary>
        public static GarlicCurvePoint At(GarlicCurvePoint[] curve, float resistance)
        {
            if (curve == null || curve.Length == 0) curve = DefaultCurve();
            if (float.IsNaN(resistance) || resistance < 0f) resistance = 0f;
            if (resistance <= curve[0].Resistance) return Clean(curve[0], resistance);
            for (int i = 1; i < curve.Length; i++)
            {
                var a = curve[i - 1];
                var b = curve[i];
                if (!(resistance > b.Resistance))
                {
                    float span = b.Resistance - a.Resistance;
                    // When two adjacent points share a resistance the span is zero, so t is set to
                    // 1 and b is used, which avoids dividing by zero.
                    float t = span <= 0f ? 1f : (resistance - a.Resistance) / span;
                    return Clean(new GarlicCurvePoint(resistance,
                        Lerp(a.Build, b.Build, t), Lerp(a.Wear, b.Wear, t), Lerp(a.Max, b.Max, t)), resistance);
                }
            }
            return Clean(curve[curve.Length - 1], resistance);
        }

        static float Lerp(float a, float b, float t) { return a + (b - a) * t; }
        /// <summary>
        /// The returned point carries the requested resistance, negative values are raised to zero,
        /// and Max is kept between 0 and MaxStacks.
        /// </summary>
        static GarlicCurvePoint Clean(GarlicCurvePoint p, float resistance)
        {
            return new GarlicCurvePoint(resistance, Math.Max(0f, p.Build), Math.Max(0f, p.Wear), Math.Max(0f, Math.Min(MaxStacks, p.Max)));
        }

        public static int Cap(GarlicCurvePoint[] curve, float resistance)
        {
            // Round, not floor: a resistance that mapped to 99.999 from float arithmetic
            // must still grant the point's stated maximum of 100.
            return (int)Math.Round(At(curve, resistance).Max, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Advance a vampire's garlic stacks by <paramref name="dt"/> seconds at
        /// <paramref name="resistance"/>. The garlic boost is applied when taken
        /// damage is read, not here.
        /// </summary>
        public static float Step(float stacks, float dt, bool inSource, float resistance, Garlic34Settings s, float buildFactor = 1f)
        {
            s = s ?? new Garlic34Settings();
            if (float.IsNaN(stacks) || stacks < 0f) stacks = 0f;
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            var point = At(s.Curve, resistance);
            // The cap is applied after both branches, so if the cap falls because resistance
            // changed, stacks above it drop to it at once.
            float cap = Cap(s.Curve, resistance);
            if (inSource)
            {
                // With default settings at resistance 0, one second in a source adds 2 × 1 × 1 = 2
                // stacks.
                stacks += Math.Max(0f, s.BuildPerSecond) * point.Build * dt * Math.Max(0f, buildFactor);
            }
            else
            {
                // The lower bound keeps the divisor positive. With the default 20 seconds per
                // stack, one second away from a source removes 0.05 stacks at resistance 0, and
                // 0.15 stacks at resistance 90 (Wear 3).
                float wear = Math.Max(.01f, s.WearSecondsPerStack);
                stacks -= dt / wear * point.Wear;
            }
            if (stacks > cap) stacks = cap;
            if (stacks < 0f) stacks = 0f;
            return stacks;
        }

        public static float Burst(float stacks, float burst, float resistance, Garlic34Settings s)
        {
            s = s ?? new Garlic34Settings();
            if (float.IsNaN(stacks) || stacks < 0f) stacks = 0f;
            // A burst of 30 at resistance 15 adds 30 × 0.4 = 12 stacks before the cap is applied.
            float point = Math.Max(0f, burst) * At(s.Curve, resistance).Build;
            return Math.Min(Cap(s.Curve, resistance), Math.Max(stacks, stacks + point));
        }

        /// <summary>Whole stack count shown to the player; any amount above zero
        /// reads as at least one.</summary>
        public static int Shown(float stacks)
        {
            // For example, 0.3 stacks shows as 1, and 4.9 stacks shows as 4.
            if (stacks <= 0f || float.IsNaN(stacks)) return 0;
            return Math.Max(1, (int)Math.Floor(stacks));
        }

        public static float DamageTaken(float stacks, float garlicBoost, Garlic34Settings s)
        {
            s = s ?? new Garlic34Settings();
            float clamped = Clamp(stacks);
            // Stacks are clamped to 0..100 first. With 50 stacks, 1% per stack and a boost of 0.5,
            // the factor is 1 + 0.5 × 1.5 = 1.75.
            return 1f + (clamped * Math.Max(0f, s.TakenPercentPerStack) / 100f) * (1f + Math.Max(0f, garlicBoost));
        }

        public static float DamageDealt(float stacks, Garlic34Settings s)
        {
            s = s ?? new Garlic34Settings();
            // With 100 stacks at 0.5% per stack the factor is 0.5. A large percent per stack
            // floors the factor at 0 instead of letting it go negative.
            float dealt = 1f - (Clamp(stacks) * Math.Max(0f, s.DealtPercentPerStack) / 100f);
            return dealt < 0f ? 0f : dealt;
        }

        static float Clamp(float stacks)
        {
            return float.IsNaN(stacks) || stacks < 0f ? 0f : Math.Min(MaxStacks, stacks);
        }

        public static bool InSource(int wreathsInRange, int plantsInRange) { return wreathsInRange > 0 || plantsInRange > 0; }

        /// <summary>
        /// With the default curve this writes "0=1/1/100,15=0.4/1.6/89,90=0.1/3/33". It uses the
        /// invariant culture and at most three decimals, which is the format ParseCurve reads.
        /// </summary>
        public static string FormatCurve(GarlicCurvePoint[] curve)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in curve ?? DefaultCurve())
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(F(p.Resistance)).Append('=').Append(F(p.Build)).Append('/')
                    .Append(F(p.Wear)).Append('/').Append(F(p.Max));
            }
            return sb.ToString();
        }

        static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Empty parts are skipped. Each malformed part adds a message to errors, if errors is
        /// given, and the remaining parts are still read. If no part is valid, the default curve is
        /// returned.
        /// </summary>
        public static GarlicCurvePoint[] ParseCurve(string text, List<string> errors)
        {
            var points = new List<GarlicCurvePoint>();
            foreach (var raw in (text ?? "").Split(','))
            {
                string part = raw.Trim();
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                // eq > 0 requires a resistance before the '='.
                var three = eq > 0 ? part.Substring(eq + 1).Split('/') : new string[0];
                if (eq <= 0 || three.Length != 3
                    || !TryF(part.Substring(0, eq), out float r)
                    || !TryF(three[0], out float b)
                    || !TryF(three[1], out float w)
                    || !TryF(three[2], out float max)
                    || r < 0f || b < 0f || w < 0f || max < 0f || max > MaxStacks)
                {
                    errors?.Add("[Garlic] ResistanceCurve: '" + part + "' is not resistance=build/wear/max (numbers, max 0 to 100)");
                    continue;
                }
                // A point with the same resistance as an earlier one replaces it.
                points.RemoveAll(p => p.Resistance == r); // last duplicate wins
                points.Add(new GarlicCurvePoint(r, b, w, max));
            }
            if (points.Count == 0) return DefaultCurve();
            // Sorting puts the points in the ascending order that At expects.
            points.Sort((a, b) => a.Resistance.CompareTo(b.Resistance));
            return points.ToArray();
        }

        static bool TryF(string s, out float v)
        {
            // Textual NaN and infinity values are parsed but rejected, so every accepted number is
            // finite.
            return float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                && !float.IsNaN(v) && !float.IsInfinity(v);
        }
    }
}
