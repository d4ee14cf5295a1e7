using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>Viewport mapping for the spawn map image and biome dots.</summary>
    public static class ChoiceMap60
    {
        /// <summary>Default half-extent of the real-position coverage; grows only when placed plots
        /// extend outside it (old worlds).</summary>
        public const float MinHalf = 700f;
        public const float MaxHalf = 4000f;
        public const float Margin = 300f;

        /// <summary>Half-extent covering the placed plots; <see cref="MinHalf"/> when nothing is placed yet.</summary>
        public static float HalfSize(IList<Spawn60TownPin> pins)
        {
            // Pins with NaN or infinite coordinates are skipped, so one bad pin cannot poison the
            // extent.
            float max = 0f;
            if (pins != null)
                foreach (var pin in pins)
                    if (pin != null && pin.Placed && !float.IsNaN(pin.X) && !float.IsNaN(pin.Z)
                        && !float.IsInfinity(pin.X) && !float.IsInfinity(pin.Z))
                        max = Math.Max(max, Math.Max(Math.Abs(pin.X), Math.Abs(pin.Z)));
            // Adds 15% plus Margin beyond the farthest placed plot and holds the result within
            // MinHalf..MaxHalf. A plot at 1000 gives 1000 * 1.15 + 300 = 1450. With no pins, 300
            // rises to 700.
            return Math.Min(MaxHalf, Math.Max(MinHalf, max * 1.15f + Margin));
        }

        /// <summary>World (X, Z, Y ignored) to normalised 0..1 coords: U east, V north.</summary>
        public static void ToUv(float x, float z, float half, out float u, out float v)
        {
            // A zero, negative or NaN half would break the division, so MinHalf is used instead.
            if (half <= 0f || float.IsNaN(half)) half = MinHalf;
            // For example, half 700 and x 350 give u = 1050 / 1400 = 0.75. Points outside the
            // extent clamp to the edge.
            u = Clamp01((x + half) / (2f * half));
            v = Clamp01((z + half) / (2f * half));
        }

        /// <summary>Inverse of <see cref="ToUv"/>.</summary>
        public static void ToWorld(float u, float v, float half, out float x, out float z)
        {
            // There is no clamp or half guard here, so this inverts ToUv only for points inside
            // the extent with a positive half.
            x = (u * 2f - 1f) * half;
            z = (v * 2f - 1f) * half;
        }

        private static float Clamp01(float f)
        {
            // NaN maps to the centre of the map.
            if (float.IsNaN(f)) return 0.5f;
            return f < 0f ? 0f : (f > 1f ? 1f : f);
        }

        /// <summary>Biome colour for the map marker, by BiomeId name; unknown biomes are grey.</summary>
        public static float[] BiomeColour(string biome)
        {
            // Matching is case-sensitive. Each call returns a new RGB array with values in 0..1.
            switch (biome)
            {
                case "Meadows": return new[] { 0.57f, 0.67f, 0.30f };
                case "BlackForest": return new[] { 0.24f, 0.33f, 0.18f };
                case "Swamp": return new[] { 0.45f, 0.38f, 0.28f };
                case "Mountain": return new[] { 0.90f, 0.90f, 0.92f };
                case "Plains": return new[] { 0.85f, 0.78f, 0.45f };
                case "Mistlands": return new[] { 0.35f, 0.33f, 0.40f };
                case "AshLands": return new[] { 0.60f, 0.20f, 0.15f };
                case "DeepNorth": return new[] { 0.80f, 0.90f, 1.00f };
                case "Ocean": return new[] { 0.16f, 0.32f, 0.50f };
                default: return new[] { 0.50f, 0.50f, 0.50f };
            }
        }
    }
}
