using System;

namespace ZaltaVel.Logic.Photo94
{
    // An RGB picture in memory, top row first.
    public sealed class Rgb94
    {
        public readonly int W;
        public readonly int H;
        public readonly byte[] Px;

        public Rgb94(int w, int h)
        {
            // Sizes below 1 become 1, so the buffer always has at least one pixel.
            W = Math.Max(1, w); H = Math.Max(1, h);
            Px = new byte[W * H * 3];
        }

        // Adopts a buffer the caller will not look at again, so that building a sheet for a very
        // large design does not briefly hold two copies of the whole picture.
        public Rgb94(int w, int h, byte[] px)
        {
            // The buffer is not copied, so drawing writes into the caller's array. Sizes are not
            // raised to 1 here.
            W = w; H = h; Px = px;
            if (px == null || px.Length < w * h * 3) throw new ArgumentException("pixels");
        }

        public void Set(int x, int y, int r, int g, int b)
        {
            // Writes outside the picture are dropped, so Fill and Text may draw partly off the
            // edge. Channels are cast to byte and wrap, so 300 becomes 44.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            int i = (y * W + x) * 3;
            Px[i] = (byte)r; Px[i + 1] = (byte)g; Px[i + 2] = (byte)b;
        }

        public int[] Get(int x, int y)
        {
            // Unlike Set there is no bounds check, so the caller must stay inside the picture.
            int i = (y * W + x) * 3;
            return new int[] { Px[i], Px[i + 1], Px[i + 2] };
        }

        public void Fill(int x0, int y0, int w, int h, int r, int g, int b)
        {
            for (int y = Math.Max(0, y0); y < Math.Min(H, y0 + h); y++)
                for (int x = Math.Max(0, x0); x < Math.Min(W, x0 + w); x++) Set(x, y, r, g, b);
        }

        // The whole of src, shrunk by averaging its own pixels. Averaging rather than skipping is
        // what stops thin grid lines from vanishing between the few rows that would be sampled.
        public void Blit(Rgb94 src, int x0, int y0, int shrink)
        {
            shrink = Math.Max(1, shrink);
            // Edge pixels that do not fill a whole block are dropped. A 1024-wide source shrunk by
            // 3 gives 341 columns and loses the last one.
            int w = src.W / shrink, h = src.H / shrink;
            int n = shrink * shrink;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int r = 0, g = 0, b = 0;
                    for (int j = 0; j < shrink; j++)
                        for (int i = 0; i < shrink; i++)
                        {
                            int o = ((y * shrink + j) * src.W + x * shrink + i) * 3;
                            r += src.Px[o]; g += src.Px[o + 1]; b += src.Px[o + 2];
                        }
                    Set(x0 + x, y0 + y, r / n, g / n, b / n);
                }
        }

        // Draws plainly printed text with the fixed pixel font. Returns the width used, so that the
        // caller can centre or right-align what it draws.
        public int Text(string s, int x0, int y0, int scale, int r, int g, int b)
        {
            string t = PhotoFont94.Normalize(s);
            scale = Math.Max(1, scale);
            for (int n = 0; n < t.Length; n++)
                for (int row = 0; row < 7; row++)
                    for (int col = 0; col < 5; col++)
                        if (PhotoFont94.Ink(t[n], col, row)) Fill(x0 + (n * 6 + col) * scale, y0 + row * scale, scale, scale, r, g, b);
            return PhotoFont94.Width(t, scale);
        }

        // Converts bottom-up RGBA pixels into a top-down RGB picture.
        public static Rgb94 FromBottomUpRgba(int w, int h, byte[] rgba)
        {
            Rgb94 p = new Rgb94(w, h);
            for (int y = 0; y < h; y++)
            {
                // Rows are read from the bottom of rgba, which must hold at least w*h*4 bytes.
                // Alpha is dropped.
                int src = (h - 1 - y) * w * 4, dst = y * w * 3;
                for (int x = 0; x < w; x++)
                {
                    p.Px[dst + x * 3] = rgba[src + x * 4];
                    p.Px[dst + x * 3 + 1] = rgba[src + x * 4 + 1];
                    p.Px[dst + x * 3 + 2] = rgba[src + x * 4 + 2];
                }
            }
            return p;
        }
    }
}
