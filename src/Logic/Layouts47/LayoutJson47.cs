/*
 * Converts a layout file object to and from a fixed JSON text and hashes that text. Write builds
 * the whole document by hand in a fixed key order, printing numbers through Num at three decimals
 * and leaving out optional fields whose values the reader would restore as defaults. Read parses
 * with MiniJson and walks the tree with small typed getters that record a problem and fall back to
 * a default rather than stop. It gives up only on empty input, unparsable text, a non-object root
 * or an unsupported schema. Hash digests the written text, so two layouts that print alike share a
 * digest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// .lyt JSON (spec \u00a7 9) - pure, deterministic: same authored file -> same server copy -> same
    /// digest.
    ///
    /// Locale-independent: "3.3333332" writes as 3.333, "80.5" as 80.5. Trailing zeros after the point
    /// are trimmed; never scientific notation.
    ///
    /// Reader: bad JSON \u2192 problem list.
    /// </summary>
    public static class LayoutJson47
    {
        /// <summary>
        /// Num and Quantize round with a literal factor of 1000 and three-digit padding, so
        /// changing this value alone leaves their output unchanged.
        /// </summary>
        public const int Decimals = 3;

        /// <summary>Past the +-16 km play area.</summary>
        public const float MaxCoordinate = 16000f;

        /// <summary>The parsed file; null when it is not layout JSON at all, with the problems list.</summary>
        public static LayoutFile47 Read(string json, List<string> problems) { return ReadImpl(json, problems); }

        /// <summary>
        /// A null layout throws ArgumentNullException from WriteCore; Hash behaves the same way.
        /// </summary>
        public static string Write(LayoutFile47 layout) { return WriteImpl(layout); }

        /// <summary>Digest of Write(layout): of the document, not of the bytes on disk.</summary>
        public static string Hash(LayoutFile47 layout) { return HashImpl(layout); }

        private static void ReadPart1(string json, List<string> problems, ref LayoutFile47 result)
        {
            // The replacement list is local, so with a null argument the problems are collected
            // but never reach the caller.
            if (problems == null) problems = new List<string>();
            // Every failure that ReadCore reports as null is carried through as the private
            // sentinel; ReadImpl turns it back into null.
            result = ReadCore(json, problems) ?? Failed;
        }

        private static void WritePart1(LayoutFile47 layout, ref string result)
        {
            result = WriteCore(layout);
        }

        private static void HashPart1(LayoutFile47 layout, ref string result)
        {
            // The digest is taken over the normalised text, so an authored file written as 80.50
            // with other spacing hashes the same as one written as 80.5.
            result = HashText(WriteCore(layout));
        }

        private static LayoutFile47 ReadImpl(string json, List<string> problems)
        {
            LayoutFile47 result = null;
            ReadPart1(json, problems, ref result);
            if (result != null && IsFailed(result)) return null;
            return result;
        }

        private static string WriteImpl(LayoutFile47 layout)
        {
            string result = null;
            WritePart1(layout, ref result);
            return result;
        }

        private static string HashImpl(LayoutFile47 layout)
        {
            string result = null;
            HashPart1(layout, ref result);
            return result;
        }

        private static bool IsFailed(LayoutFile47 layout)
        {
            // The sentinel is matched by reference, so a real layout whose Name happens to equal
            // the sentinel's Name is still returned.
            return ReferenceEquals(layout, Failed);
        }

        private static readonly LayoutFile47 Failed = new LayoutFile47 { Name = "\0failed" };

        /// <summary>SHA-256 of the document.</summary>
        public static string HashText(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // UTF-8 without a byte-order mark, and null hashes exactly like an empty string.
                byte[] hash = sha.ComputeHash(new UTF8Encoding(false).GetBytes(text ?? ""));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                // Two lower-case hex digits per byte, so the 32-byte SHA-256 result becomes 64
                // characters.
                foreach (byte b in hash) hex.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return hex.ToString();
            }
        }

        public static string Short(string hash)
        {
            // Gives the first eight characters for display, the whole string when it is shorter,
            // and "-" for null or empty.
            return string.IsNullOrEmpty(hash) ? "-" : (hash.Length > 8 ? hash.Substring(0, 8) : hash);
        }

        /// <summary>Number without a trailing zero ("0.5", "12", "-3").</summary>
        public static string Num(double v)
        {
            // NaN and both infinities print as "0" rather than failing.
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            // Works in thousandths. For example, 3.3333332 becomes 3333.3332 and rounds to 3333,
            // while -0.0005 becomes -0.5 and rounds away from zero to -1, printing "-0.001".
            double scaled = Math.Round(v * 1000.0, MidpointRounding.AwayFromZero);
            // Magnitudes beyond this bound print as "0", which keeps the cast to long below within
            // range.
            if (Math.Abs(scaled) > 9.0e15) return "0";
            long q = (long)scaled;
            // Values that round to nothing print "0", never "-0". For example, -0.0004 scales to
            // -0.4 and rounds to zero.
            if (q == 0) return "0";
            bool neg = q < 0;
            long mag = neg ? -q : q;
            ulong whole = (ulong)mag / 1000ul;
            ulong frac = (ulong)mag % 1000ul;
            StringBuilder s = new StringBuilder(16);
            if (neg) s.Append('-');
            s.Append(whole.ToString(CultureInfo.InvariantCulture));
            if (frac != 0)
            {
                // Pads to three digits before trimming zeros, so 5 thousandths prints ".005" and
                // 500 prints ".5". For example, 80.5 gives whole 80 and frac 500, which becomes
                // "80.5".
                string f = frac.ToString("000", CultureInfo.InvariantCulture).TrimEnd('0');
                s.Append('.').Append(f);
            }
            return s.ToString();
        }

        /// <summary>Snap world position to write rounding step so equal pieces dedupe.</summary>
        public static float Quantize(float v)
        {
            // Sends the value through the same text Write would emit and parses it back. For
            // example, 3.3333332 becomes 3.333, so positions that differ only below the rounding
            // step compare equal.
            return (float)double.Parse(Num(v), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Str(string s)
        {
            StringBuilder b = new StringBuilder((s == null ? 0 : s.Length) + 2);
            b.Append('"');
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
            return b.ToString();
        }

        private static string Vec(float[] v)
        {
            // A null array or missing components print as 0, and components past the third are
            // ignored.
            float x = v != null && v.Length > 0 ? v[0] : 0f;
            float y = v != null && v.Length > 1 ? v[1] : 0f;
            float z = v != null && v.Length > 2 ? v[2] : 0f;
            return "[" + Num(x) + ", " + Num(y) + ", " + Num(z) + "]";
        }

        private static bool IsZero(float[] v)
        {
            if (v == null) return true;
            // Compares printed text, so a rotation like [0.0004, 0, 0] counts as zero and is
            // omitted. Only the first three components are checked.
            for (int i = 0; i < v.Length && i < 3; i++) if (Num(v[i]) != "0") return false;
            return true;
        }

        /// <summary>Serializer: whole document, '\n' only, trailing newline.</summary>
        private static string WriteCore(LayoutFile47 l)
        {
            if (l == null) throw new ArgumentNullException("l");
            // The capacity is only a size guess for the builder and has no effect on the output.
            StringBuilder s = new StringBuilder(256 + l.Pieces.Count * 110 + l.Markers.Count * 90);
            s.Append("{\n");
            s.Append("  \"schema\": ").Append(l.Schema.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            s.Append("  \"name\": ").Append(Str(l.Name)).Append(",\n");
            s.Append("  \"kind\": ").Append(Str(l.Kind)).Append(",\n");
            s.Append("  \"biome\": ").Append(Str(l.Biome)).Append(",\n");
            s.Append("  \"origin\": ").Append(Vec(l.Origin)).Append(",\n");
            s.Append("  \"radius\": ").Append(Num(l.Radius)).Append(",\n");
            s.Append("  \"ground\": ").Append(Str(l.Ground)).Append(",\n");
            // Floor light values always stay on one line, unlike the other arrays.
            s.Append("  \"floorLight\": [");
            for (int i = 0; i < l.FloorLight.Count; i++)
            {
                if (i > 0) s.Append(", ");
                s.Append(Num(l.FloorLight[i]));
            }
            s.Append("],\n");
            s.Append("  \"notes\": [");
            // An empty list prints inline as "[]". A non-empty one puts each entry on its own
            // four-space line, with a comma after every entry but the last.
            if (l.Notes.Count > 0)
            {
                s.Append('\n');
                for (int i = 0; i < l.Notes.Count; i++)
                {
                    s.Append("    ").Append(Str(l.Notes[i]));
                    s.Append(i + 1 < l.Notes.Count ? ",\n" : "\n");
                }
                s.Append("  ");
            }
            s.Append("],\n");
            s.Append("  \"locations\": [");
            if (l.Locations.Count > 0)
            {
                s.Append('\n');
                for (int i = 0; i < l.Locations.Count; i++)
                {
                    LayoutLocationRef47 r = l.Locations[i];
                    s.Append("    {\"location\": ").Append(Str(r.Location));
                    s.Append(", \"pos\": ").Append(Vec(r.Pos));
                    // A location always writes its note, even when it is empty, whereas markers
                    // and pieces drop empty fields.
                    s.Append(", \"note\": ").Append(Str(r.Note)).Append('}');
                    s.Append(i + 1 < l.Locations.Count ? ",\n" : "\n");
                }
                s.Append("  ");
            }
            s.Append("],\n");
            s.Append("  \"markers\": [");
            if (l.Markers.Count > 0)
            {
                s.Append('\n');
                for (int i = 0; i < l.Markers.Count; i++)
                {
                    LayoutMarker47 m = l.Markers[i];
                    s.Append("    {\"type\": ").Append(Str(m.Type));
                    s.Append(", \"pos\": ").Append(Vec(m.Pos));
                    // The rot, data and floor fields are omitted exactly when they equal what the
                    // reader fills in for a missing key: a zero vector, an empty string and -1.
                    if (!IsZero(m.Rot)) s.Append(", \"rot\": ").Append(Vec(m.Rot));
                    if (!string.IsNullOrEmpty(m.Data)) s.Append(", \"data\": ").Append(Str(m.Data));
                    if (m.Floor != -1) s.Append(", \"floor\": ").Append(m.Floor.ToString(CultureInfo.InvariantCulture));
                    s.Append('}');
                    s.Append(i + 1 < l.Markers.Count ? ",\n" : "\n");
                }
                s.Append("  ");
            }
            s.Append("],\n");
            s.Append("  \"pieces\": [");
            if (l.Pieces.Count > 0)
            {
                s.Append('\n');
                for (int i = 0; i < l.Pieces.Count; i++)
                {
                    LayoutPiece47 p = l.Pieces[i];
                    s.Append("    {\"prefab\": ").Append(Str(p.Prefab));
                    s.Append(", \"pos\": ").Append(Vec(p.Pos));
                    if (!IsZero(p.Rot)) s.Append(", \"rot\": ").Append(Vec(p.Rot));
                    // Scale is omitted when it prints as "1"; for example, 1.0004 is dropped and
                    // reads back as 1.
                    if (Num(p.Scale) != "1") s.Append(", \"scale\": ").Append(Num(p.Scale));
                    if (!string.IsNullOrEmpty(p.Part)) s.Append(", \"part\": ").Append(Str(p.Part));
                    if (p.Floor != -1) s.Append(", \"floor\": ").Append(p.Floor.ToString(CultureInfo.InvariantCulture));
                    if (p.Indestructible) s.Append(", \"indestructible\": true");
                    if (p.NoCollapse) s.Append(", \"noCollapse\": true");
                    s.Append('}');
                    s.Append(i + 1 < l.Pieces.Count ? ",\n" : "\n");
                }
                s.Append("  ");
            }
            // Pieces is the last key, so its closing bracket takes no comma and the document ends
            // with a newline.
            s.Append("]\n");
            s.Append("}\n");
            return s.ToString();
        }

        /// <summary>Reader: tolerant, problem strings; null = empty, not JSON, not an object, or schema != 1.</summary>
        private static LayoutFile47 ReadCore(string json, List<string> problems)
        {
            // Only these early checks return null; after the schema passes, every other defect
            // adds a problem and reading goes on.
            if (string.IsNullOrWhiteSpace(json)) { problems.Add("empty file"); return null; }
            object root;
            try { root = MiniJson.Parse(json); }
            catch (Exception ex) { problems.Add("not valid JSON: " + ex.Message); return null; }
            Dictionary<string, object> o = root as Dictionary<string, object>;
            if (o == null) { problems.Add("the file is not a JSON object"); return null; }

            LayoutFile47 l = new LayoutFile47();
            object sv;
            if (!o.TryGetValue("schema", out sv)) { problems.Add("no \"schema\""); return null; }
            // Parsed numbers arrive as double, so a schema written as a string or as 1.5 is
            // rejected. A whole number other than 1 gets the unsupported message instead.
            if (!(sv is double)) { problems.Add("\"schema\" is not a whole number"); return null; }
            double sd = (double)sv;
            if (sd != Math.Floor(sd)) { problems.Add("\"schema\" is not a whole number"); return null; }
            l.Schema = (int)sd;
            if (l.Schema < 1 || l.Schema > 1)
            { problems.Add("schema " + l.Schema + " is not supported (this build reads schema 1..1)"); return null; }

            l.Name = Text(o, "name", problems);
            l.Kind = Text(o, "kind", problems);
            l.Biome = Text(o, "biome", problems);
            l.Origin = V(o, "origin", "origin", problems);
            l.Radius = F(o, "radius", "radius", problems, 0f);
            // When the key is absent, Ground keeps whatever a new LayoutFile47 holds instead of
            // being set to "".
            if (o.ContainsKey("ground")) l.Ground = Text(o, "ground", problems);
            foreach (object n in List(o, "floorLight", problems))
            {
                // Non-number entries are dropped, so the list can come out shorter than the file's
                // array.
                if (n is double) { double d = (double)n; l.FloorLight.Add((float)d); }
                else problems.Add("floorLight: a value is not a number");
            }
            foreach (object n in List(o, "notes", problems))
            {
                string s = n as string;
                if (s != null) l.Notes.Add(s);
                else problems.Add("notes: an entry is not a text");
            }
            int i = 0;
            foreach (object item in List(o, "locations", problems))
            {
                // The index advances for every entry, including ones skipped as non-objects, so
                // messages point at the entry's position in the file.
                string where = "locations[" + (i++) + "]";
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) { problems.Add(where + " is not an object"); continue; }
                LayoutLocationRef47 r = new LayoutLocationRef47();
                r.Location = Text(d, "location", problems, where);
                r.Pos = V(d, "pos", where + ".pos", problems);
                r.Note = Text(d, "note", problems, where);
                l.Locations.Add(r);
            }
            i = 0;
            foreach (object item in List(o, "markers", problems))
            {
                string where = "markers[" + (i++) + "]";
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) { problems.Add(where + " is not an object"); continue; }
                LayoutMarker47 m = new LayoutMarker47();
                m.Type = Text(d, "type", problems, where);
                m.Pos = V(d, "pos", where + ".pos", problems);
                m.Rot = V(d, "rot", where + ".rot", problems);
                m.Data = Text(d, "data", problems, where);
                m.Floor = I(d, "floor", where, problems, -1);
                l.Markers.Add(m);
            }
            i = 0;
            foreach (object item in List(o, "pieces", problems))
            {
                string where = "pieces[" + (i++) + "]";
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d == null) { problems.Add(where + " is not an object"); continue; }
                LayoutPiece47 p = new LayoutPiece47();
                p.Prefab = Text(d, "prefab", problems, where);
                p.Pos = V(d, "pos", where + ".pos", problems);
                p.Rot = V(d, "rot", where + ".rot", problems);
                p.Scale = F(d, "scale", where + ".scale", problems, 1f);
                p.Part = Text(d, "part", problems, where);
                p.Floor = I(d, "floor", where, problems, -1);
                p.Indestructible = B(d, "indestructible", where, problems);
                p.NoCollapse = B(d, "noCollapse", where, problems);
                l.Pieces.Add(p);
            }
            return l;
        }

        private static string Text(Dictionary<string, object> o, string key, List<string> problems, string where = null)
        {
            object v;
            // A missing key and a JSON null both give "" silently; only a value of another type
            // adds a problem.
            if (!o.TryGetValue(key, out v) || v == null) return "";
            string s = v as string;
            if (s == null) { problems.Add((where != null ? where + "." : "") + key + " is not a text"); return ""; }
            return s;
        }

        private static IEnumerable<object> List(Dictionary<string, object> o, string key, List<string> problems)
        {
            object v;
            // A missing or null list reads as empty. The message names only the key, without the
            // entry path.
            if (!o.TryGetValue(key, out v) || v == null) return new object[0];
            List<object> l = v as List<object>;
            if (l == null) { problems.Add("\"" + key + "\" is not a list"); return new object[0]; }
            return l;
        }

        private static float F(Dictionary<string, object> o, string key, string where, List<string> problems, float fallback)
        {
            object v;
            // The double is narrowed to float with no range check against MaxCoordinate.
            if (!o.TryGetValue(key, out v) || v == null) return fallback;
            if (!(v is double)) { problems.Add(where + " is not a number"); return fallback; }
            double d = (double)v;
            return (float)d;
        }

        private static int I(Dictionary<string, object> o, string key, string where, List<string> problems, int fallback)
        {
            object v;
            if (!o.TryGetValue(key, out v) || v == null) return fallback;
            // Accepts only whole values below a million in size. For example, 2.5 or 1e7 adds a
            // problem and returns the fallback, which is -1 for floors.
            if (v is double) { double d = (double)v; if (d == Math.Floor(d) && Math.Abs(d) < 1e6) return (int)d; }
            problems.Add(where + "." + key + " is not a whole number");
            return fallback;
        }

        private static bool B(Dictionary<string, object> o, string key, string where, List<string> problems)
        {
            object v;
            if (!o.TryGetValue(key, out v) || v == null) return false;
            // Only a JSON boolean counts; a string such as "true" adds a problem and reads as
            // false.
            if (v is bool) return (bool)v;
            problems.Add(where + "." + key + " is not true or false");
            return false;
        }

        private static float[] V(Dictionary<string, object> o, string key, string where, List<string> problems)
        {
            // Always returns a new three-element array. A missing value or one with the wrong
            // length gives zeros, and a bad element is left at 0 while the others keep their
            // values. For example, [1, "x", 3] reads as [1, 0, 3].
            float[] v = new float[3];
            object raw;
            if (!o.TryGetValue(key, out raw) || raw == null) return v;
            List<object> l = raw as List<object>;
            if (l == null || l.Count != 3) { problems.Add(where + " is not a list of three numbers"); return v; }
            for (int i = 0; i < 3; i++)
            {
                object item = l[i];
                if (item is double) { double d = (double)item; v[i] = (float)d; continue; }
                problems.Add(where + "[" + i + "] is not a number");
            }
            return v;
        }
    }
}
