/*
 * Builds and reads 8-bit indexed-colour PNG files in memory. EncodeIndexed prefixes each pixel row
 * with a zero filter byte, wraps the rows in a zlib stream (deflate, or stored blocks when deflate
 * throws or is forced), and writes IHDR, PLTE, IDAT and IEND chunks through Chunk, which adds the
 * big-endian length and a CRC over type and data. TryDecodeIndexed reverses this: it walks and
 * CRC-checks the chunks, joins every IDAT, strips the zlib wrapper, inflates, checks the Adler-32
 * and copies the rows back out. It accepts only files laid out the way EncodeIndexed writes them,
 * and reports the first failed check as a short reason string.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// An indexed-palette PNG writer and reader: deflate with a stored
    /// (uncompressed) block fallback, CRC32/Adler32 both ways.
    /// </summary>
    public static class Png44
    {
        public static readonly byte[] Signature =
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// Fills one 256-entry lookup table, one entry per byte value, with eight shift-and-xor
        /// steps each, so Crc32 handles a whole byte per table lookup.
        /// </summary>
        private static uint[] MakeCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        /// <summary>
        /// The crc argument lets a checksum continue across separate buffers: the pre- and
        /// post-inversion cancel between calls, so Chunk can checksum the type bytes and then the
        /// data as one run. The default of 0 starts a fresh checksum.
        /// </summary>
        public static uint Crc32(byte[] data, int offset, int count, uint crc = 0)
        {
            uint c = crc ^ 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
                c = CrcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// An empty range returns 1. The modulo is applied only once every 3800 bytes: within one
        /// chunk a stays below about 1.04 million and b below about 3.93e9, so neither can overflow
        /// a uint before it is reduced.
        /// </summary>
        public static uint Adler32(byte[] data, int offset, int count)
        {
            uint a = 1, b = 0;
            int end = offset + count, i = offset;
            while (i < end)
            {
                int chunk = Math.Min(3800, end - i);
                for (int k = 0; k < chunk; k++) { a += data[i++]; b += a; }
                a %= 65521u;
                b %= 65521u;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// usedStored tells the caller whether the stored-block fallback was used. The palette must
        /// hold 1 to 256 RGB triples (3 to 768 bytes).
        /// </summary>
        public static byte[] EncodeIndexed(int width, int height, byte[] pixels, byte[] palette,
            out bool usedStored, bool forceStored = false)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("size");
            if (pixels == null || pixels.Length < (long)width * height) throw new ArgumentException("pixels");
            if (palette == null || palette.Length < 3 || palette.Length % 3 != 0 || palette.Length > 768)
                throw new ArgumentException("palette");
            // Each row gets one leading filter byte, so a 4x2 image becomes 2 rows of 5 bytes, 10
            // bytes of raw data.
            int stride = width + 1;
            byte[] raw = new byte[(long)stride * height];
            for (int y = 0; y < height; y++)
            {
                raw[y * stride] = 0; // filter byte: none
                Buffer.BlockCopy(pixels, y * width, raw, y * stride + 1, width);
            }
            byte[] z = null;
            usedStored = false;
            if (!forceStored)
            {
                // Any exception from deflating falls through to the stored encoding instead of
                // failing the whole encode.
                try { z = ZlibDeflate(raw); }
                catch { z = null; }
            }
            if (z == null) { z = ZlibStored(raw); usedStored = true; }

            using (MemoryStream ms = new MemoryStream(z.Length + palette.Length + 128))
            {
                ms.Write(Signature, 0, Signature.Length);
                byte[] ihdr = new byte[13];
                PutBE(ihdr, 0, (uint)width);
                PutBE(ihdr, 4, (uint)height);
                ihdr[8] = 8; // bit depth 8
                ihdr[9] = 3; // colour type: indexed colour
                ihdr[10] = 0; // compression
                ihdr[11] = 0; // filter
                ihdr[12] = 0; // no interlace
                Chunk(ms, "IHDR", ihdr);
                Chunk(ms, "PLTE", palette);
                Chunk(ms, "IDAT", z);
                Chunk(ms, "IEND", new byte[0]);
                return ms.ToArray();
            }
        }

        private static byte[] ZlibDeflate(byte[] raw)
        {
            using (MemoryStream ms = new MemoryStream(raw.Length / 4 + 64))
            {
                ms.WriteByte(0x78); // 32K window, deflate
                ms.WriteByte(0x01); // fcheck - 0x7801 divisible by 31
                // leaveOpen is true so that disposing the DeflateStream flushes its final block
                // while ms stays usable; the Adler tail must be written only after that dispose,
                // or it would land before the compressed data.
                using (DeflateStream d = new DeflateStream(ms, CompressionMode.Compress, true))
                    d.Write(raw, 0, raw.Length);
                uint adler = Adler32(raw, 0, raw.Length);
                byte[] tail = new byte[4];
                PutBE(tail, 0, adler);
                ms.Write(tail, 0, 4);
                return ms.ToArray();
            }
        }

        public static byte[] ZlibStored(byte[] raw)
        {
            // This is ceiling division with at least one block, so empty input still gets one
            // empty final block. For example, 70000 bytes give two blocks, of 65535 and 4465
            // bytes.
            int blocks = Math.Max(1, (raw.Length + 65534) / 65535);
            // The 2 header bytes, the data, 5 header bytes per block and the 4-byte Adler tail.
            byte[] z = new byte[2 + raw.Length + blocks * 5 + 4];
            int o = 0;
            z[o++] = 0x78;
            z[o++] = 0x01;
            int pos = 0;
            for (int b = 0; b < blocks; b++)
            {
                int len = Math.Min(65535, raw.Length - pos);
                bool last = (b == blocks - 1);
                z[o++] = (byte)(last ? 1 : 0); // BFINAL + BTYPE 00, byte-aligned by construction
                // LEN is written little-endian and followed by its one's complement, NLEN.
                z[o++] = (byte)(len & 0xFF);
                z[o++] = (byte)((len >> 8) & 0xFF);
                z[o++] = (byte)(~len & 0xFF);
                z[o++] = (byte)((~len >> 8) & 0xFF);
                Buffer.BlockCopy(raw, pos, z, o, len);
                o += len;
                pos += len;
            }
            PutBE(z, o, Adler32(raw, 0, raw.Length));
            return z;
        }

        /// <summary>
        /// The length field counts the data only, and the CRC covers the four type bytes plus the
        /// data but not the length. The type must be at least four characters long.
        /// </summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] head = new byte[8];
            PutBE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc32(head, 4, 4);
            crc = Crc32(data, 0, data.Length, crc);
            byte[] tail = new byte[4];
            PutBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        public static void PutBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        public static uint GetBE(byte[] b, int o)
        {
            return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];
        }

        /// <summary>
        /// Reader for 8-bit indexed PNGs with filter 0 rows - anything else
        /// is "unreadable" and the reason is returned in <paramref name="why"/>.
        /// </summary>
        public static bool TryDecodeIndexed(byte[] png, out int width, out int height,
            out byte[] pixels, out byte[] palette, out string why)
        {
            width = height = 0;
            pixels = null;
            palette = null;
            why = "";
            if (png == null || png.Length < 8) { why = "short"; return false; }
            for (int i = 0; i < 8; i++)
                if (png[i] != Signature[i]) { why = "signature"; return false; }
            int o = 8;
            MemoryStream idat = new MemoryStream();
            bool gotHeader = false, gotEnd = false;
            // Each chunk needs 12 bytes of overhead: length, type and CRC.
            while (o + 12 <= png.Length)
            {
                int len = (int)GetBE(png, o);
                string type = new string(new[] { (char)png[o + 4], (char)png[o + 5], (char)png[o + 6], (char)png[o + 7] });
                // A length of 2^31 or more turns negative in the cast and is rejected here.
                if (len < 0 || o + 12 + len > png.Length) { why = "chunk length"; return false; }
                uint crc = Crc32(png, o + 4, 4 + len);
                if (crc != GetBE(png, o + 8 + len)) { why = "crc " + type; return false; }
                if (type == "IHDR")
                {
                    width = (int)GetBE(png, o + 8);
                    height = (int)GetBE(png, o + 12);
                    // These three checks are bit depth 8, colour type 3 and no interlace. Unknown
                    // chunks are still CRC-checked and then skipped.
                    if (png[o + 16] != 8 || png[o + 17] != 3 || png[o + 20] != 0)
                    { why = "ihdr format"; return false; }
                    gotHeader = true;
                }
                else if (type == "PLTE")
                {
                    palette = new byte[len];
                    Buffer.BlockCopy(png, o + 8, palette, 0, len);
                }
                else if (type == "IDAT")
                {
                    // IDAT contents are joined in file order, since the zlib stream may be split
                    // across several chunks.
                    idat.Write(png, o + 8, len);
                }
                else if (type == "IEND")
                {
                    gotEnd = true;
                    // Anything after IEND is ignored.
                    break;
                }
                o += 12 + len;
            }
            if (!gotHeader || !gotEnd || palette == null) { why = "missing chunk"; return false; }
            byte[] z = idat.ToArray();
            // The 6-byte minimum is the 2-byte zlib header plus the 4-byte Adler tail; both are
            // cut off before the deflate data is handed to DeflateStream.
            if (z.Length < 6 || z[0] != 0x78 || (((z[0] << 8) | z[1]) % 31 != 0))
            { why = "zlib header"; return false; }
            byte[] raw;
            try
            {
                using (MemoryStream src = new MemoryStream(z, 2, z.Length - 6))
                using (DeflateStream d = new DeflateStream(src, CompressionMode.Decompress))
                using (MemoryStream outm = new MemoryStream())
                {
                    d.CopyTo(outm);
                    raw = outm.ToArray();
                }
            }
            catch (Exception e)
            {
                why = "inflate " + e.Message;
                return false;
            }
            uint adler = Adler32(raw, 0, raw.Length);
            if (adler != GetBE(z, z.Length - 4)) { why = "adler"; return false; }
            int stride = width + 1;
            // The inflated data must be exactly one filter byte plus width pixels for each row.
            if (raw.Length != (long)stride * height) { why = "size"; return false; }
            pixels = new byte[(long)width * height];
            for (int y = 0; y < height; y++)
            {
                // Only filter type 0 is supported, so any row written with a PNG filter makes the
                // whole decode fail.
                if (raw[y * stride] != 0) { why = "filter"; return false; }
                Buffer.BlockCopy(raw, y * stride + 1, pixels, y * width, width);
            }
            return true;
        }
    }
}
