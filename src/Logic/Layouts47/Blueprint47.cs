/*
 * Reads a building file's text line by line into a BlueprintFile47: header fields become
 * properties, snap, terrain and VG lines are kept verbatim, and piece lines are parsed into
 * BlueprintPiece47 values. Write emits that model back in a fixed order. ToLayout and FromLayout
 * convert between the model and LayoutFile47, with RoundTrip47 rounding positions and rotations
 * and telling marker pieces from ordinary ones. Numbers are always read and written with the
 * invariant culture, so the same text results on every machine whatever its locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>The building-file formats the import reads.</summary>
    public enum BlueprintFormat47 { Blueprint }

    /// <summary>
    /// A PlanBuild .blueprint: head lines, the #SnapPoints and #Terrain lines as they stand, our own
    /// "#VG" lines, and the pieces.
    /// </summary>
    public sealed class BlueprintFile47
    {
        /// <summary>
        /// Read copies this from its argument and FromLayout always sets Blueprint; Write never
        /// looks at it.
        /// </summary>
        public BlueprintFormat47 Format;
        public string Name = "";
        public string Creator = "";
        public string Description = "";
        public string Category = "";
        /// <summary>
        /// Snap and terrain lines are stored as whole trimmed lines and written back unchanged;
        /// ToLayout uses only their counts.
        /// </summary>
        public readonly List<string> SnapPoints = new List<string>();
        public readonly List<string> TerrainLines = new List<string>();
        /// <summary>
        /// These are whole header lines, '#' included, whose key starts with VG; Write puts them
        /// right after the header fields.
        /// </summary>
        public readonly List<string> VgLines = new List<string>();
        public readonly List<BlueprintPiece47> Pieces = new List<BlueprintPiece47>();
    }

    /// <summary>One piece line: prefab, category, position, rotation, the additional info (a sign's text) and scale.</summary>
    public sealed class BlueprintPiece47
    {
        public string Name = "";
        public string Category = "";
        public float PosX, PosY, PosZ;
        public Q47 Rot = Q47.Identity;
        /// <summary>
        /// Null when the column is empty or missing; Write then leaves the column empty.
        /// </summary>
        public string Info;
        /// <summary>
        /// The scale stays 1 on every axis when a line has fewer than 13 columns.
        /// </summary>
        public float ScaleX = 1f, ScaleY = 1f, ScaleZ = 1f;
    }

    /// <summary>What an import carried over besides pieces and markers.</summary>
    public sealed class ImportStats47
    {
        public int Terrain;
        public int SnapPoints;
    }

    /// <summary>
    /// Reads and writes .blueprint files and turns them into layouts and back. A piece line is
    /// name;category;x;y;z;qx;qy;qz;qw;info;sx;sy;sz (the last four may be left off); a decimal
    /// comma reads as a point.
    /// </summary>
    public static class Blueprint47
    {
        public const string Extension = ".blueprint";

        /// <summary>The creator a file written here carries, so an export never overwrites another mod's file.</summary>
        public const string Creator = "ZaltaVel";

        /// <summary>The format by the file's extension; null for any other file.</summary>
        public static BlueprintFormat47? FormatOf(string path)
        {
            // The comparison ignores case, so "Hall.BLUEPRINT" matches, while "hall.blueprint.bak"
            // does not because GetExtension returns ".bak"; a null path is treated as empty.
            string ext = Path.GetExtension(path ?? "");
            if (string.Equals(ext, Extension, StringComparison.OrdinalIgnoreCase)) return BlueprintFormat47.Blueprint;
            return null;
        }

        /// <summary>The prefab name without blanks or a trailing "(Clone)".</summary>
        public static string CleanName(string name)
        {
            string n = (name ?? "").Trim();
            // 7 is the length of "(Clone)", so "Wall (Clone)" becomes "Wall". Only one suffix is
            // removed ("A(Clone)(Clone)" gives "A(Clone)"), and the match is case-sensitive.
            if (n.EndsWith("(Clone)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 7).Trim();
            return n;
        }

        /// <summary>The piece's scale as one number: the mean of its three, a zero or negative one counting as 1.</summary>
        public static float UniformScale(BlueprintPiece47 p)
        {
            if (p == null) return 1f;
            // Example: scales (2, 0, 1) count as (2, 1, 1), giving 4 / 3 ≈ 1.333.
            float x = p.ScaleX > 0f ? p.ScaleX : 1f, y = p.ScaleY > 0f ? p.ScaleY : 1f, z = p.ScaleZ > 0f ? p.ScaleZ : 1f;
            return (x + y + z) / 3f;
        }

        /// <summary>Whether the text is a blueprint this plug-in wrote.</summary>
        public static bool WrittenByUs(string text)
        {
            // Only the first "#Creator:" line decides. Its prefix matches in any case, and 9 is
            // that prefix's length, but the value must equal Creator exactly; text with no such
            // line gives false.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("#Creator:", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(9).Trim() == Creator;
            }
            return false;
        }

        /// <summary>
        /// Never throws on a bad line. The line is skipped and, when a problems list is given, a
        /// message with its 1-based line number is added. Empty or null text gives a file holding
        /// only the format.
        /// </summary>
        public static BlueprintFile47 Read(string text, BlueprintFormat47 format, List<string> problems = null)
        {
            BlueprintFile47 f = new BlueprintFile47 { Format = format };
            if (string.IsNullOrEmpty(text)) return f;
            // Stays "" until a section header is seen. Every non-header line outside the snap and
            // terrain sections is read as a piece, including lines before any "#Pieces".
            string section = "";
            int n = 0;
            foreach (string raw in text.Split('\n'))
            {
                // Counts every raw line, blank ones included, so the numbers in messages match the
                // file's own lines.
                n++;
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    int colon = line.IndexOf(':');
                    // "#Name: Tower" has its colon at 5, so the key is "Name" and the value
                    // "Tower"; "#SnapPoints" has no colon, so its key is "SnapPoints" and its
                    // value "".
                    string key = (colon < 0 ? line.Substring(1) : line.Substring(1, colon - 1)).Trim();
                    string value = colon < 0 ? "" : line.Substring(colon + 1).Trim();
                    // Keys match in any case, so "#pieces" also opens the piece section. A '#'
                    // line is always treated as a header, even inside a section.
                    switch (key.ToLowerInvariant())
                    {
                        case "name": f.Name = value; break;
                        case "creator": f.Creator = value; break;
                        // Strips the quotes Write puts around the description.
                        case "description": f.Description = value.Trim('"'); break;
                        case "category": f.Category = value; break;
                        case "snappoints": section = "snap"; break;
                        case "terrain": section = "terrain"; break;
                        case "pieces": section = "pieces"; break;
                        default:
                            // Unlike the switch, this check is case-sensitive on the key as
                            // written. Any other unknown header is dropped.
                            if (key.StartsWith("VG", StringComparison.Ordinal)) f.VgLines.Add(line);
                            break;
                    }
                    continue;
                }
                if (section == "snap") { f.SnapPoints.Add(line); continue; }
                if (section == "terrain") { f.TerrainLines.Add(line); continue; }
                // A piece needs at least 9 columns: name, category, three position numbers and
                // four rotation numbers.
                string[] c = line.Split(';');
                if (c.Length < 9) { problems?.Add("line " + n + ": not a piece"); continue; }
                float[] v = new float[7];
                bool ok = true;
                // Reads columns 2 to 8. The loop keeps going after a failure, but any single
                // unreadable number rejects the whole line.
                for (int i = 0; i < 7; i++) ok &= Number(c[i + 2], out v[i]);
                if (!ok) { problems?.Add("line " + n + ": numbers not readable"); continue; }
                BlueprintPiece47 p = new BlueprintPiece47
                {
                    Name = CleanName(c[0]), Category = c[1],
                    PosX = v[0], PosY = v[1], PosZ = v[2],
                    Rot = new Q47(v[3], v[4], v[5], v[6]).Normalized(),
                    Info = c.Length > 9 && c[9].Length > 0 ? c[9] : null
                };
                float s;
                // Scale is read only when all 13 columns are present. If X is unreadable, no axis
                // changes; an unreadable Y or Z keeps 1 for that axis alone, so "…;2;x;3" gives 2,
                // 1, 3.
                if (c.Length > 12 && Number(c[10], out s)) { p.ScaleX = s; if (Number(c[11], out s)) p.ScaleY = s; if (Number(c[12], out s)) p.ScaleZ = s; }
                // The check runs after cleaning, so a name of just "(Clone)" is rejected.
                if (p.Name.Length == 0) { problems?.Add("line " + n + ": no prefab"); continue; }
                f.Pieces.Add(p);
            }
            return f;
        }

        /// <summary>
        /// Always writes every section header, even an empty one, and all 13 columns for each
        /// piece, so Read gets every field back; lines end in '\n' only.
        /// </summary>
        public static string Write(BlueprintFile47 b)
        {
            StringBuilder s = new StringBuilder();
            s.Append("#Name:").Append(b.Name ?? "").Append('\n');
            s.Append("#Creator:").Append(b.Creator ?? "").Append('\n');
            s.Append("#Description:\"").Append(b.Description ?? "").Append("\"\n");
            s.Append("#Category:").Append(b.Category ?? "").Append('\n');
            foreach (string v in b.VgLines) s.Append(v).Append('\n');
            s.Append("#SnapPoints\n");
            foreach (string v in b.SnapPoints) s.Append(v).Append('\n');
            s.Append("#Terrain\n");
            foreach (string v in b.TerrainLines) s.Append(v).Append('\n');
            s.Append("#Pieces\n");
            foreach (BlueprintPiece47 p in b.Pieces)
            {
                // Numbers go through N, so a position of 0.123456 is written as "0.12346" and 2 as
                // "2".
                s.Append(p.Name).Append(';').Append(p.Category ?? "").Append(';')
                 .Append(N(p.PosX)).Append(';').Append(N(p.PosY)).Append(';').Append(N(p.PosZ)).Append(';')
                 .Append(N(p.Rot.X)).Append(';').Append(N(p.Rot.Y)).Append(';').Append(N(p.Rot.Z)).Append(';').Append(N(p.Rot.W)).Append(';')
                 .Append(p.Info ?? "").Append(';')
                 .Append(N(p.ScaleX)).Append(';').Append(N(p.ScaleY)).Append(';').Append(N(p.ScaleZ)).Append('\n');
            }
            return s.ToString();
        }

        /// <summary>
        /// The blueprint as a layout: marker prefabs and stand-in signs become markers, every other
        /// piece a piece; the terrain and snap lines are counted, not carried.
        /// </summary>
        public static LayoutFile47 ToLayout(BlueprintFile47 b, string name, string kind, ImportStats47 stats)
        {
            // Kind falls back to "addition" when null.
            LayoutFile47 l = new LayoutFile47 { Name = name ?? "", Kind = kind ?? "addition" };
            float reach = 0f;
            foreach (BlueprintPiece47 p in b.Pieces)
            {
                // Checks run in a fixed order: marker text in Info wins over a marker prefab name,
                // Origin pieces are dropped, and anything else becomes a layout piece.
                float[] pos = RoundTrip47.RoundPos(p.PosX, p.PosY, p.PosZ);
                float[] rot = RoundTrip47.RoundEuler(p.Rot.ToEuler());
                // Uses the raw, unrounded X and Z and ignores height. It runs before the Origin
                // skip, so dropped pieces still count: (3, _, 4) gives 5 and Radius 5, while (3,
                // _, 4.1) gives about 5.08 and Radius 6.
                reach = Math.Max(reach, (float)Math.Sqrt(p.PosX * p.PosX + p.PosZ * p.PosZ));
                StandIn47 standIn = RoundTrip47.ReadText(p.Info);
                string marker = RoundTrip47.MarkerForPrefab(p.Name);
                if (standIn.Kind == StandInKind47.Marker)
                    l.Markers.Add(new LayoutMarker47 { Type = standIn.Type, Pos = pos, Rot = rot, Data = standIn.Data ?? "", Floor = standIn.Floor });
                else if (standIn.Kind == StandInKind47.Origin) continue;
                else if (marker != null)
                    l.Markers.Add(new LayoutMarker47 { Type = marker, Pos = pos, Rot = rot, Data = p.Name });
                else
                    l.Pieces.Add(new LayoutPiece47 { Prefab = p.Name, Pos = pos, Rot = rot, Scale = RoundTrip47.Round(UniformScale(p), 3) });
            }
            l.Radius = (float)Math.Ceiling(reach);
            // Stats are optional; when given, they are overwritten, not added to.
            if (stats != null) { stats.Terrain = b.TerrainLines.Count; stats.SnapPoints = b.SnapPoints.Count; }
            return l;
        }

        /// <summary>The layout as a blueprint written by us: pieces as they stand, markers as stand-in signs.</summary>
        public static BlueprintFile47 FromLayout(LayoutFile47 l)
        {
            // Category comes from the layout's kind, and Creator is set to the constant, so
            // WrittenByUs is true for the text Write makes of this.
            BlueprintFile47 b = new BlueprintFile47 { Format = BlueprintFormat47.Blueprint, Name = l.Name ?? "", Creator = Creator, Category = l.Kind ?? "" };
            // Pieces are added first and markers after them; piece category is left empty.
            foreach (LayoutPiece47 p in l.Pieces)
                b.Pieces.Add(new BlueprintPiece47
                {
                    Name = p.Prefab, PosX = p.Pos[0], PosY = p.Pos[1], PosZ = p.Pos[2],
                    Rot = Q47.FromEuler(p.Rot[0], p.Rot[1], p.Rot[2]).Normalized(),
                    ScaleX = p.Scale, ScaleY = p.Scale, ScaleZ = p.Scale
                });
            // Each marker becomes a piece named RoundTrip47.StandInPrefab with MarkerText in Info,
            // which ToLayout hands to RoundTrip47.ReadText.
            foreach (LayoutMarker47 m in l.Markers)
                b.Pieces.Add(new BlueprintPiece47
                {
                    Name = RoundTrip47.StandInPrefab, PosX = m.Pos[0], PosY = m.Pos[1], PosZ = m.Pos[2],
                    Rot = Q47.FromEuler(m.Rot[0], m.Rot[1], m.Rot[2]).Normalized(),
                    Info = RoundTrip47.MarkerText(m)
                });
            return b;
        }

        private static bool Number(string text, out float v)
        {
            // Returns false instead of throwing; null reads as "" and fails.
            return float.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>
        /// Up to five decimals without trailing zeros, rounded: 0.123456 gives "0.12346" and 2
        /// gives "2".
        /// </summary>
        private static string N(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }
    }
}
