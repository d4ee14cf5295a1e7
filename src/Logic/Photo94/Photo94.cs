using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ZaltaVel.Logic.Photo94
{
    // The portfolio sheet of P-VAMP-94: one PNG holding the five fixed-camera views of a piece
    // and the panel about it, so a photo and its label never part. The panel names the file
    // the sheet was made from.
    public sealed class SheetLayout94
    {
        public const int Gap = 8;       // between the cells and around the panel
        public const int TitleHeight = 56;
        public const int Shrink = 2;    // a photo sits smaller than its cell, mat around it

        public int Width;
        public int Height;
        public int CellW;       // one shot, at the size it comes out
        public int CellH;
        public Cell94 Title;    // the name, above the photos
        public readonly Cell94[] Cells = new Cell94[6];  // five photos, the panel keeps the sixth

        public const int Columns = 3;
        public const int RowsOfCells = 2;

        // Three across and two down, every photo one cell, the panel in the last one.
        public static SheetLayout94 For(int shotW, int shotH)
        {
            // Cells are half the shot size, at least one pixel. For a 1280x720 shot the cells are
            // 640x360. The sheet is 3*640 + 4*8 = 1952 wide, with gaps at both edges and between
            // the columns. It is 56 + 2*360 + 3*8 = 800 high.
            SheetLayout94 l = new SheetLayout94 { CellW = Math.Max(1, shotW / 2), CellH = Math.Max(1, shotH / 2) };
            l.Width = Columns * l.CellW + 4 * Gap;
            l.Height = TitleHeight + RowsOfCells * l.CellH + 3 * Gap;
            l.Title = new Cell94 { X = Gap, Y = 0, W = l.Width - 2 * Gap, H = TitleHeight };
            for (int i = 0; i < 6; i++)
            {
                int col = i % Columns, row = i / Columns;
                // Cell i sits at column i % 3, row i / 3, so cell 5 is bottom right. With 640x360
                // cells, cell 4 lands at X 8 + 648 = 656, Y 56 + 8 + 368 = 432.
                l.Cells[i] = new Cell94 { X = Gap + col * (l.CellW + Gap), Y = TitleHeight + Gap + row * (l.CellH + Gap), W = l.CellW, H = l.CellH };
            }
            return l;
        }
    }

    // What the panel says about one sheet.
    public sealed class SheetInfo94
    {
        public string Name = "";           // file name the operator ran
        public string Kind = "";           // "building", "layout", else a catalogue design
        public string Source = "";         // zone, building name, or what was searched for
        public int Pieces;                 // pieces on the plot
        public int NotLoaded;              // mesh never arrived when the shutter fell
        public string Collapse = "";       // the collapse check's verdict
        public float Uneven;               // ground unevenness across the plot, metres
        public string Taken = "";          // time stamp
        public string Skipped = "";        // pieces not built
        public string Notes = "";          // anything else worth a line
    }

    // Characters arrive in every colour, so the sheet uses the small device font. Strings are
    // Normalize()d first: a dash or an accented letter would otherwise be a '?'.
    public static class PhotoSheet94
    {
        public const int TitleScale = 4;  // the name over the sheet
        public const int TextScale = 3;   // the panel, readable in the markdown report
        public const int LabelScale = 2;  // the badge on each photo

        public static List<string> Lines(SheetInfo94 i)
        {
            string kind;
            switch (i.Kind)
            {
                case "layout": kind = "Village layout"; break;
                case "building": kind = "Building by name"; break;
                default: kind = "Catalogue design"; break;
            }
            List<string> l = new List<string>();
            l.Add(i.Name);
            l.Add(kind + (string.IsNullOrEmpty(i.Source) ? "" : ": " + i.Source));
            l.Add("Pieces: " + i.Pieces.ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(i.Skipped) ? "" : " (not built: " + i.Skipped + ")"));
            l.Add("Collapse check: " + (string.IsNullOrEmpty(i.Collapse) ? "-" : i.Collapse));
            if (i.NotLoaded > 0)
            {
                l.Add("Not loaded in time: " + i.NotLoaded.ToString(CultureInfo.InvariantCulture) + " pieces");
            }
            l.Add(PhotoSpot98.GroundText(i.Uneven));
            if (!string.IsNullOrEmpty(i.Notes))
            {
                l.Add(i.Notes);
            }
            // Name stays first because Compose colours the panel's first line as the title. Taken
            // always closes the list.
            l.Add("Taken: " + i.Taken);
            return l;
        }

        // Breaks a line where it does not fit, on a space when there is one, so a long name
        // does not run off the edge of the panel.
        public static List<string> Wrap(IEnumerable<string> lines, int maxChars, int maxLines)
        {
            List<string> o = new List<string>();
            // At least four, so the "..." ending below keeps a character in front of it.
            maxChars = Math.Max(4, maxChars);
            foreach (string raw in lines)
            {
                string l = PhotoFont94.Normalize(raw ?? "");
                if (l.Length == 0) { o.Add(""); continue; }
                while (l.Length > maxChars)
                {
                    // Searches back from index maxChars, so a space right after a full line still
                    // lets it run to exactly maxChars. With no space, or only a leading one, it
                    // cuts hard: "abcdefghij" at 4 gives "abcd", "efgh", "ij".
                    int cut = l.LastIndexOf(' ', maxChars);
                    if (cut <= 0) { cut = maxChars; }
                    o.Add(l.Substring(0, cut).TrimEnd());
                    l = l.Substring(cut).TrimStart();
                }
                if (l.Length > 0) { o.Add(l); }
            }
            // maxLines must be at least one here, or o[maxLines - 1] throws. Compose always passes
            // at least one.
            if (o.Count > maxLines)
            {
                o.RemoveRange(maxLines, o.Count - maxLines);
                string last = o[maxLines - 1];
                o[maxLines - 1] = (last.Length > maxChars - 3 ? last.Substring(0, maxChars - 3) : last) + "...";
            }
            return o;
        }

        // views[cell] is the image for that cell, null where the shot did not take.
        public static Rgb94 Compose(SheetLayout94 l, IList<Rgb94> views, SheetInfo94 info)
        {
            Rgb94 s = new Rgb94(l.Width, l.Height);
            s.Fill(0, 0, l.Width, l.Height, 24, 24, 28);

            // The name over the whole sheet.
            int ty = (l.Title.H - 28) / 2;
            // One title character is counted as 24 pixels, in step with the 18 per character at
            // scale 3 in the panel.
            int tChars = Math.Max(4, l.Title.W / 24);
            string name = PhotoFont94.Normalize((info != null ? info.Name : null) ?? "");
            // tChars is at least four, so the cut keeps at least one character before the "...".
            if (name.Length > tChars) { name = name.Substring(0, tChars - 3) + "..."; }
            s.Text(name, l.Title.X, ty, TitleScale, 235, 225, 200);

            for (int i = 0; i < 5; i++)
            {
                Cell94 c = l.Cells[i];
                // A null or short list treats the missing entries as shots that did not take.
                Rgb94 v = views != null && i < views.Count ? views[i] : null;
                if (v != null)
                {
                    s.Blit(v, c.X, c.Y, 2);
                }
                else
                {
                    s.Fill(c.X, c.Y, c.W, c.H, 70, 70, 70);
                    s.Text("NO PHOTO", c.X + 16, c.Y + c.H / 2 - 10, 3, 200, 200, 200);
                }
                // PhotoCamera94.Labels needs at least five entries, one per photo cell.
                string tag = PhotoCamera94.Labels[i];
                int tw = PhotoFont94.Width(tag, LabelScale);
                // Black badge with 6 pixels either side of the label, drawn after the photo so it
                // stays on top.
                s.Fill(c.X, c.Y, tw + 12, 24, 0, 0, 0);
                s.Text(tag, c.X + 6, c.Y + 5, LabelScale, 255, 255, 255);
            }

            Cell94 p = l.Cells[5];
            s.Fill(p.X, p.Y, p.W, p.H, 40, 40, 46);
            // Allows a 12-pixel margin each side and 18 pixels per character at scale 3. Lines are
            // 11 * 3 = 33 pixels apart. A 640x360 panel holds 34 characters by 10 lines.
            int chars = Math.Max(4, (p.W - 24) / 18);
            int lines = Math.Max(1, (p.H - 24) / 33);
            List<string> panel = Wrap(Lines(info ?? new SheetInfo94()), chars, lines);
            for (int i = 0; i < panel.Count; i++)
            {
                bool title = i == 0;
                s.Text(panel[i], p.X + 12, p.Y + 12 + i * 11 * TextScale, TextScale,
                    title ? 235 : 210, title ? 225 : 210, title ? 200 : 210);
            }
            return s;
        }
    }

    // The sheet is saved as a PNG so a person can open it.
    public static class PhotoPng94
    {
        public static byte[] Encode(Rgb94 img, out bool usedStored, bool forceStored = false)
        {
            // One filter-type byte in front of every row, then three bytes per pixel.
            int stride = img.W * 3 + 1;
            byte[] raw = new byte[stride * img.H];
            for (int y = 0; y < img.H; y++)
            {
                int o = y * stride, p = y * img.W * 3;
                // Filter type 1, Sub: each byte is stored as its difference from the same channel
                // one pixel to the left. The first pixel takes its left neighbour as zero.
                raw[o] = 1; // Sub
                for (int i = 0; i < img.W * 3; i++)
                {
                    int left = i < 3 ? 0 : img.Px[p + i - 3];
                    // Wraps modulo 256, and TryDecode adds the left byte back the same way.
                    raw[o + 1 + i] = unchecked((byte)(img.Px[p + i] - left));
                }
            }
            byte[] z = null;
            usedStored = false;
            if (!forceStored)
            {
                // Any failure to compress falls back to stored, uncompressed zlib blocks, and
                // usedStored reports it.
                try { z = Deflate(raw); }
                catch { z = null; }
            }
            if (z == null) { z = Png44.ZlibStored(raw); usedStored = true; }

            using (MemoryStream m = new MemoryStream(z.Length + 128))
            {
                m.Write(Png44.Signature, 0, Png44.Signature.Length);
                byte[] ihdr = new byte[13];
                Png44.PutBE(ihdr, 0, (uint)img.W);
                Png44.PutBE(ihdr, 4, (uint)img.H);
                // Bit depth 8 and colour type 2 (truecolour). Compression, filter and interlace
                // methods are all 0.
                ihdr[8] = 8; ihdr[9] = 2; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0; // 8-bit RGB
                Chunk(m, "IHDR", ihdr);
                Chunk(m, "IDAT", z);
                Chunk(m, "IEND", new byte[0]);
                return m.ToArray();
            }
        }

        private static byte[] Deflate(byte[] raw)
        {
            using (MemoryStream m = new MemoryStream(raw.Length / 3 + 64))
            {
                // DeflateStream writes bare deflate data, so the two-byte zlib header is written
                // here by hand. The Adler-32 of the raw bytes follows at the end.
                m.WriteByte(0x78); m.WriteByte(0x01);
                // leaveOpen keeps m usable after ds is disposed. Disposing ds writes the last
                // deflate block, so that must happen before the checksum is appended.
                using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(m, System.IO.Compression.CompressionMode.Compress, true))
                {
                    ds.Write(raw, 0, raw.Length);
                }
                byte[] a = new byte[4];
                Png44.PutBE(a, 0, Png44.Adler32(raw, 0, raw.Length));
                m.Write(a, 0, 4);
                return m.ToArray();
            }
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            Png44.PutBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) { head[4 + i] = (byte)type[i]; }
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Png44.Crc32(data, 0, data.Length, Png44.Crc32(head, 4, 4, 0));
            byte[] t = new byte[4];
            Png44.PutBE(t, 0, crc);
            s.Write(t, 0, 4);
        }

        // Only what Encode writes: the verifier reads back our own files.
        public static bool TryDecode(byte[] png, out Rgb94 img, out string why)
        {
            img = null; why = null;
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    if (png[i] != Png44.Signature[i]) { why = "signature"; return false; }
                }
                int o = 8, w = 0, h = 0;
                using (MemoryStream z = new MemoryStream())
                {
                    while (o + 12 <= png.Length)
                    {
                        int n = (int)Png44.GetBE(png, o);
                        string type = new string(new char[] { (char)png[o + 4], (char)png[o + 5], (char)png[o + 6], (char)png[o + 7] });
                        if (Png44.Crc32(png, o + 8, n, Png44.Crc32(png, o + 4, 4, 0)) != Png44.GetBE(png, o + 8 + n))
                        {
                            why = "crc " + type; return false;
                        }
                        if (type == "IHDR")
                        {
                            w = (int)Png44.GetBE(png, o + 8);
                            h = (int)Png44.GetBE(png, o + 12);
                            if (png[o + 16] != 8 || png[o + 17] != 2) { why = "not 8-bit RGB"; return false; }
                        }
                        else if (type == "IDAT")
                        {
                            // PNG may split the image data across several IDAT chunks, so their
                            // data is joined in order.
                            z.Write(png, o + 8, n);
                        }
                        else if (type == "IEND")
                        {
                            break;
                        }
                        o += 12 + n;
                    }
                    byte[] d = z.ToArray();
                    byte[] raw;
                    // Skips the two-byte zlib header and the four-byte Adler-32 trailer, since
                    // DeflateStream reads bare deflate data.
                    using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(new MemoryStream(d, 2, d.Length - 6), System.IO.Compression.CompressionMode.Decompress))
                    using (MemoryStream out2 = new MemoryStream())
                    {
                        ds.CopyTo(out2);
                        raw = out2.ToArray();
                    }
                    if (Png44.Adler32(raw, 0, raw.Length) != Png44.GetBE(d, d.Length - 4)) { why = "adler"; return false; }
                    int stride = w * 3 + 1;
                    if (raw.Length != stride * h) { why = "size"; return false; }
                    img = new Rgb94(w, h);
                    for (int y = 0; y < h; y++)
                    {
                        byte f = raw[y * stride];
                        // Only None and Sub are accepted, the two filters Encode can produce.
                        if (f > 1) { why = "filter " + f.ToString(); return false; }
                        for (int x = 0; x < w * 3; x++)
                        {
                            byte cur = raw[y * stride + 1 + x];
                            int left = f == 1 && x >= 3 ? img.Px[y * w * 3 + x - 3] : 0;
                            img.Px[y * w * 3 + x] = unchecked((byte)(cur + left));
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                why = e.Message;
                return false;
            }
        }
    }
}
