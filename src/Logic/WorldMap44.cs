/*
 * Builds an indexed-colour image of the world, where each byte of Pixels is a palette index,
 * row-major, Size by Size. PaintRows fills biome rows a batch at a time so the work can be spread
 * over several calls. The Draw methods then overlay the origin cross, markers and rings, and ToPng
 * encodes the result with a palette built from the settings' rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic
{
    public sealed class WorldMap44
    {
        public readonly int Size;
        public readonly byte[] Pixels;
        private const float Cap = 21000f;
        public int NextRow { get; private set; }
        public long BiomeSamples { get; private set; }
        public bool Done { get { return NextRow >= Size; } }
        public WorldMap44(int size) { Size = WorldCheck44.ClampMapSize(size); Pixels = new byte[(long)Size * Size]; }
        public bool PaintRows(Func<float, float, int> biome, int rows)
        {
            // Pixels outside a disc of radius Cap/2, 10500 m, are set to index 0 without sampling,
            // so BiomeSamples counts only sampled pixels.
            float capSq = (Cap / 2f) * (Cap / 2f);
            // A row count below 1 still paints one row; painting resumes at NextRow and stops at
            // Size.
            int end = Math.Min(Size, NextRow + Math.Max(1, rows));
            for (int j = NextRow; j < end; j++)
            {
                int row = j * Size;
                for (int i = 0; i < Size; i++)
                {
                    float wx, wz; WorldCheck44.PixelToWorld(i, j, Size, out wx, out wz);
                    if (wx * wx + wz * wz > capSq) { Pixels[row + i] = 0; continue; }
                    int b;
                    // A failing biome lookup is mapped as biome -1 instead of aborting the batch.
                    try { b = biome(wx, wz); } catch { b = -1; }
                    BiomeSamples++;
                    Pixels[row + i] = WorldCheck44.BiomeIndex(b);
                }
            }
            NextRow = end;
            return Done;
        }

        /// <summary>
        /// Out-of-range coordinates are silently clipped.
        /// </summary>
        private void Put(int x, int y, byte v) { if (x >= 0 && y >= 0 && x < Size && y < Size) Pixels[(long)y * Size + x] = v; }

        public void DrawMarker(float wx, float wz, MarkerShape44 shape, byte index, int radius)
        {
            int cx, cy; WorldCheck44.WorldToPixel(wx, wz, Size, out cx, out cy);
            // An outline in index 2, one pixel larger, is drawn first and the fill is painted over
            // it, leaving a one-pixel border.
            int outer = radius + 1;
            for (int dy = -outer; dy <= outer; dy++)
                for (int dx = -outer; dx <= outer; dx++)
                    if (WorldCheck44.InShape(shape, dx, dy, outer)) Put(cx + dx, cy + dy, 2);
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                    if (WorldCheck44.InShape(shape, dx, dy, radius)) Put(cx + dx, cy + dy, index);
        }
        public void DrawMarkers(IEnumerable<WorldPlace44> places, WorldCheckSettings44 s, int radius)
        {
            int cx, cy; WorldCheck44.WorldToPixel(0, 0, Size, out cx, out cy);
            int axis = Math.Max(2, radius);
            for (int d = -axis; d <= axis; d++) { Put(cx + d, cy, 3); Put(cx, cy + d, 3); }
            // Higher kinds are drawn first, so lower kinds end up on top; kinds without a rule are
            // skipped.
            foreach (var p in places.OrderByDescending(p => (int)p.Kind))
            {
                var rule = s.Rule(p.Kind); if (rule == null) continue;
                DrawMarker(p.X, p.Z, rule.Shape, WorldCheck44.MarkerIndex(p.Kind), radius);
            }
        }
        public void DrawRing(float wx, float wz, float radiusMetres, byte index)
        {
            int cx, cy; WorldCheck44.WorldToPixel(wx, wz, Size, out cx, out cy);
            // Metres scale by Size/21000 with a 1.5 px floor, and steps give about two samples per
            // pixel of circumference: with Size 1024 and 500 m, rPx is about 24.4 and steps is
            // 307.
            double rPx = Math.Max(1.5, radiusMetres / (double)Cap * Size);
            int steps = Math.Max(16, (int)Math.Ceiling(2 * Math.PI * rPx * 2));
            for (int s = 0; s < steps; s++)
            {
                double a = 2 * Math.PI * s / steps;
                Put(cx + (int)Math.Round(Math.Cos(a) * rPx), cy + (int)Math.Round(Math.Sin(a) * rPx), index);
            }
        }
        public void DrawLairSpacing(IList<LairSpacing50.Row> rows, LairSpacingSettings50 s, int markerRadius)
        {
            if (rows == null) return;
            // Null settings use defaults; rings use index 31 for flagged rows and 30 otherwise,
            // and are skipped when the largest radius is not positive.
            float r = (s ?? new LairSpacingSettings50()).Largest;
            foreach (var row in rows)
            {
                if (r > 0) DrawRing(row.X, row.Z, r, row.Flagged ? (byte)31 : (byte)30);
                if (row.HasVanilla) DrawMarker(row.NearestVanilla.X, row.NearestVanilla.Z, MarkerShape44.Cross, 29, Math.Max(2, markerRadius / 2));
            }
        }
        public byte[] ToPng(WorldCheckSettings44 s, out bool usedStored, bool forceStored = false)
        {
            return Png44.EncodeIndexed(Size, Size, Pixels, WorldCheck44.Palette(s.Rules), out usedStored, forceStored);
        }
    }
}
