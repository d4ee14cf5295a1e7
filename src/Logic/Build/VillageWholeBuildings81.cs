using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The sources a whole building is read from, their labels, and the keys buildings are listed
    /// and loaded by.
    /// </summary>
    public static class BuildingSources81
    {
        public const string Vv = "vv";
        public const string Pb = "pb";
        public const string Loc = "loc";

        public static readonly string[] All = { Vv, Pb, Loc };

        public static string Label(string source)
        {
            // An unknown source labels as "unknown".
            switch (source) { case Vv: return "Vikings Village"; case Pb: return "PlanBuild"; case Loc: return "Valheim Dvergr"; }
            return "unknown";
        }
        /// <summary>The word that names a source in a piece's info line.</summary>
        public static string SourceWord(string source)
        {
            switch (source) { case Vv: return "vikingsvillage"; case Pb: return "planbuild"; case Loc: return "location"; }
            return "";
        }
        /// <summary>The key a building is listed and loaded by: source:name.</summary>
        public static string Key(string source, string name) { return source + ":" + name; }
        public static bool Split(string key, out string source, out string name)
        {
            // The outs are empty on every early false.
            source = ""; name = "";
            if (string.IsNullOrEmpty(key)) return false;
            int at = key.IndexOf(':');
            // The split is at the first colon, so a name may hold more colons. "PB: Long Hall"
            // gives source "pb" and name "Long Hall".
            if (at <= 0 || at >= key.Length - 1) return false;
            source = key.Substring(0, at).Trim().ToLowerInvariant();
            name = key.Substring(at + 1).Trim();
            // An unknown source returns false with both outs still filled.
            return Array.IndexOf(All, source) >= 0 && name.Length > 0;
        }

        /// <summary>
        /// Folders whose blueprints are a pack's own material and never read as buildings. The path is
        /// compared in lower case, without spaces, underscores or dashes.
        /// </summary>
        public static readonly string[] RefusedPathWords =
        {
            "valheimcitybuilder", "cityplanner", "annohouses", "worldedit", "rustyproductions"
        };
        public static bool RefusedPath(string path)
        {
            // "City_Planner" and "city-planner" both match "cityplanner"; a null path matches
            // nothing.
            string n = (path ?? "").ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace("-", "");
            return RefusedPathWords.Any(w => n.Contains(w));
        }
    }

    /// <summary>
    /// The .vvb village house file: a plain list of pieces with names, positions and rotations, one
    /// per line, with optional name and description lines. Files are named with a 'Village - ' prefix.
    /// </summary>
    public static class Vvb81
    {
        public const string Ext = ".vvb";
        public const string FilePrefix = "Village - ";
        public const string TemplateWord = "Template - ";
        public const string OwnMarkerPrefix = "VV_"; // the village's own markers; never read as pieces
        /// <summary>
        /// The file name a saved village house carries: the prefix, the name, .vvb. The name may arrive
        /// with the extension or the prefix or not; the answer is one.
        /// </summary>
        public static string FileName(string name)
        {
            name = (name ?? "").Trim();
            // The extension is matched in any case but the prefix only as written. "Hut.VVB" and
            // "Village - Hut" both give "Village - Hut.vvb".
            if (name.EndsWith(Ext, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - Ext.Length);
            return (name.StartsWith(FilePrefix, StringComparison.Ordinal) ? name : FilePrefix + name) + Ext;
        }
        /// <summary>The name a file shows under: its file name without extension and without the prefix.</summary>
        public static string NameOf(string fileName)
        {
            string n = System.IO.Path.GetFileNameWithoutExtension(fileName ?? "");
            // A name without the prefix shows as it stands.
            if (!n.StartsWith(FilePrefix, StringComparison.Ordinal)) return n;
            return n.Substring(FilePrefix.Length);
        }
        /// <summary>Whether a building is a pack's planning template, named with 'Template - '.</summary>
        public static bool IsTemplate(string name) { return (name ?? "").IndexOf(TemplateWord, StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// One piece per line: name; x;y;z; qx;qy;qz;qw; and an optional info field. '# name:' and
        /// '# description:' lines set the file's name and description. A line that will not read is
        /// reported by its number and skipped.
        /// </summary>
        public static BlueprintFile47 Read(string text, List<string> problems = null)
        {
            BlueprintFile47 f = new BlueprintFile47 { Format = BlueprintFormat47.Blueprint, Creator = "Vikings Village" };
            if (string.IsNullOrEmpty(text)) return f;
            int n = 0;
            // Trim also drops a trailing '\r', so CRLF files read. n counts blank and comment
            // lines, so reported numbers match the file.
            foreach (string raw in text.Split('\n'))
            {
                n++; string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    // 7 and 14 are the lengths of the two tags.
                    if (line.StartsWith("# name:", StringComparison.Ordinal)) f.Name = line.Substring(7).Trim();
                    else if (line.StartsWith("# description:", StringComparison.Ordinal)) f.Description = line.Substring(14).Trim();
                    continue;
                }
                string[] c = line.Split(';');
                // Eight fields are needed: the name, three position numbers and four rotation
                // numbers.
                if (c.Length < 8) { problems?.Add("line " + n + ": not a piece"); continue; }
                string name = Blueprint47.CleanName(c[0]);
                // Empty names and VV_ markers are skipped without a report.
                if (name.Length == 0 || name.StartsWith(OwnMarkerPrefix, StringComparison.Ordinal)) continue;
                float[] v = new float[7];
                bool ok = true;
                // All seven numbers must read, with a point as the decimal mark; one failure skips
                // the line.
                for (int i = 0; i < 7; i++) ok &= float.TryParse(c[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]);
                if (!ok) { problems?.Add("line " + n + ": numbers not readable"); continue; }
                // The rotation is normalised. A ninth field is kept as info only when non-empty;
                // later fields are ignored.
                f.Pieces.Add(new BlueprintPiece47
                {
                    Name = name, PosX = v[0], PosY = v[1], PosZ = v[2],
                    Rot = new Q47(v[3], v[4], v[5], v[6]).Normalized(),
                    Info = c.Length > 8 && c[8].Length > 0 ? c[8] : null
                });
            }
            return f;
        }
    }

    /// <summary>
    /// What the picker reads off one building: its walls, roof pieces and cover, doors, beds, floor
    /// level and supports, its design footprint and where its door was found.
    /// </summary>
    public sealed class BuildingInfo81
    {
        public string Key = "";
        public string Source = "";
        public string Name = "";
        public string File = "";
        public string Creator = "";
        public int Walls;
        public int RoofPieces;
        public float RoofCover;
        public int Doors;
        public HouseDesign51 Design = new HouseDesign51();
        public string DoorBy = "";
        public readonly List<string> Notes = new List<string>();
        public int Beds;
        public int Pieces;
        public float FloorRise; // how far the floor stands off the ground
        public bool Stilts;     // the walls stand on visible supports
        /// <summary>Whether the roof was read from loose pieces.</summary>
        public bool LooseRoof;
        /// <summary>Whether the building is marked as a ruin.</summary>
        public bool Ruin;
        internal List<TerrainMod51> TerrainMods = new List<TerrainMod51>();
        private int _collapseVersion = -1;
        /// <summary>Whether a door was found at all.</summary>
        public bool DoorFound { get { return DoorBy.Length > 0; } }
        /// <summary>
        /// A closed roof needs at least one roof piece and 90% cover.
        /// </summary>
        public bool ClosedRoof { get { return RoofPieces > 0 && RoofCover >= 0.9f; } }
        /// <summary>The building's pieces settled against its own terrain lines at its pad height,
        /// worked out once and again whenever the collapse materials change.</summary>
        public CollapseResult93 Collapse
        {
            get
            {
                // With no collapse pieces the answer is null, not an empty result.
                if (CollapsePieces == null || CollapsePieces.Count == 0) return null;
                // The cache watches only the materials version. A change to CollapsePieces or
                // TerrainMods after a read is not picked up until that version moves.
                if (_collapse == null || _collapseVersion != CollapseMaterials93.Version)
                {
                    _collapse = VillageGround98.Run(CollapsePieces, TerrainMods, VillageGround98.PadY(Design.BaseY));
                    _collapseVersion = CollapseMaterials93.Version;
                }
                return _collapse;
            }
        }
        internal List<CollapsePiece93> CollapsePieces;
        private CollapseResult93 _collapse;
    }
}
