using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Build;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>
    /// The Dvergr settlement's building survey: carvable Mistlands structures,
    /// sorted by what a settlement may do with them.
    ///
    ///   - Usable: an intact Dvergr building (or dig camp) that stands on its OWN
    ///     foundation, so it can be planted on a plot.
    ///   - IS-NOT-HERE: an intact Dvergr building that cannot be sat on a plot:
    ///     a harbour standing in the water, a tower on a rock spire 9 m above its
    ///     own foot.
    ///   - Ruin: a Dvergr building in ruins (its spawners are Seekers): not a
    ///     place to live.
    ///   - Dungeon: a mine or citadel ENTRANCE. Walkable, but a dungeon entrance
    ///     is not a settlement building.
    ///   - NotABuilding: a road lamp post, statues, a bridge, a rock spire, giant
    ///     remains, swords in the ground.
    ///
    /// Pure and engine-free: a prefab name in, a verdict out. The blueprint rows
    /// are built from a building's pieces (FromPieces), and refusals are worded
    /// for the bill or the report (Refusal).
    /// </summary>
    public static class DvergrBuildings96
    {
        public enum Kind96 { Usable, IntactNotHere, Ruin, Dungeon, NotABuilding }

        public sealed class Row96
        {
            public string Name;
            public Kind96 Kind;
            /// <summary>
            /// Starts empty rather than null, so Contains in For and Refusal is always safe to
            /// call.
            /// </summary>
            public string[] Roles = new string[0]; // roles the building serves: house, hall, workshop
            /// <summary>
            /// This depends on Kind alone, and Roles plays no part in it.
            /// </summary>
            public bool Usable { get { return Kind == Kind96.Usable; } }
            public int DvergrSpawners, OtherSpawners, DvergrBeds;
            public float Width, Depth, Height; // bounding box (metres)
            public string Note = "";
        }

        /// <summary>The survey: the Dvergr building set, verdicts and all.</summary>
        public static readonly Row96[] Survey = new Row96[]
        {
            R("Mistlands_GuardTower1_new", Kind96.Usable, "house, hall", 8, 0, 4, 26, 29, 21, "the tall Dvergr tower: three floors, a door, tables, chairs, banners"),
            R("Mistlands_GuardTower1_ruined_new", Kind96.Ruin, "", 0, 7, 0, 26, 29, 21, "the tall tower in ruins (Seekers, a treasure chest)"),
            R("Mistlands_GuardTower1_ruined_new2", Kind96.Ruin, "", 0, 3, 0, 26, 26, 21, "the tall tower in ruins, overgrown (Seekers, a treasure chest)"),
            R("Mistlands_GuardTower2_new", Kind96.Usable, "house", 8, 0, 3, 26, 29, 15, "the lower Dvergr tower: two floors, a door"),
            R("Mistlands_GuardTower3_new", Kind96.IntactNotHere, "", 7, 0, 2, 27, 26, 19, "intact, but built on a rock spire (its floor 9 m above its foot): on stilts, never on a town plot"),
            R("Mistlands_GuardTower3_ruined_new", Kind96.Ruin, "", 0, 4, 0, 26, 29, 20, "the spire tower in ruins (Seekers, a treasure chest)"),
            R("Mistlands_Lighthouse1_new", Kind96.Usable, "hall", 6, 0, 3, 26, 29, 19, "the Dvergr lighthouse tower: a door, tables, a large mist light"),
            R("Mistlands_Excavation1", Kind96.Usable, "workshop", 12, 0, 0, 35, 34, 8, "a Dvergr dig camp round giant remains: an open work yard, a palisade, crates, a wagon"),
            R("Mistlands_Excavation2", Kind96.Usable, "workshop", 12, 0, 0, 35, 34, 8, "a Dvergr dig camp round giant ribs: an open work yard, a palisade, a crane, crates, a wagon"),
            R("Mistlands_Excavation3", Kind96.Usable, "workshop", 0, 6, 0, 29, 29, 4, "an abandoned dig camp (Seekers): an open work yard, a crane, crates"),
            R("Mistlands_Harbour1", Kind96.IntactNotHere, "", 5, 0, 0, 15, 33, 11, "intact, but it stands in the water at a shore (no shore plot in a town)"),
            R("Mistlands_Viaduct1", Kind96.NotABuilding, "", 0, 0, 0, 6, 50, 29, "an old bridge (ruin)"),
            R("Mistlands_Viaduct2", Kind96.NotABuilding, "", 0, 0, 0, 6, 18, 29, "an old bridge pier (ruin)"),
            R("Mistlands_RockSpire1", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "a rock"),
            R("Mistlands_Giant1", Kind96.NotABuilding, "", 0, 5, 0, 0, 0, 0, "giant remains (Ticks)"),
            R("Mistlands_Giant2", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "giant ribs"),
            R("Mistlands_DvergrTownEntrance1", Kind96.Dungeon, "", 0, 5, 0, 26, 29, 20, "an infested mine entrance (a dungeon, Seekers)"),
            R("Mistlands_DvergrTownEntrance2", Kind96.Dungeon, "", 0, 4, 0, 8, 26, 26, "an infested mine entrance (a dungeon, Seekers)"),
            R("Mistlands_DvergrBossEntrance1", Kind96.Dungeon, "", 0, 4, 0, 34, 30, 43, "the Queen's citadel entrance (a dungeon, Seekers)"),
            R("Mistlands_RoadPost1", Kind96.NotABuilding, "", 2, 0, 0, 1, 1, 4, "a road lamp post"),
            R("Mistlands_StatueGroup1", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "statues"),
            R("Mistlands_Statue1", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "a statue"),
            R("Mistlands_Statue2", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "a statue"),
            R("Mistlands_Swords1", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "giant swords in the ground"),
            R("Mistlands_Swords2", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "giant swords in the ground"),
            R("Mistlands_Swords3", Kind96.NotABuilding, "", 0, 0, 0, 0, 0, 0, "giant swords in the ground"),
        };

        static Row96 R(string name, Kind96 kind, string roles, int dvergr, int other, int beds, float w, float d, float h, string note)
        {
            // Roles are split on commas and trimmed, so "house, hall" becomes "house" and "hall".
            // An empty string gives an empty array, and For and Refusal then never match that row
            // by role.
            return new Row96
            {
                Name = name,
                Kind = kind,
                Roles = (roles ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray(),
                DvergrSpawners = dvergr,
                OtherSpawners = other,
                DvergrBeds = beds,
                Width = w,
                Depth = d,
                Height = h,
                Note = note,
            };
        }

        /// <summary>The row for a prefab name (plot id or list token), or null.</summary>
        public static Row96 Find(string name)
        {
            // Only the query is trimmed. Row names are compared exactly and case-sensitively, and
            // a null query is treated as empty.
            return Survey.FirstOrDefault(r => string.Equals(r.Name, (name ?? "").Trim(), StringComparison.Ordinal));
        }

        /// <summary>The seat may carve it: an intact Dvergr building that stands on its own foundation.</summary>
        public static bool IsUsable(string name)
        {
            var r = Find(name);
            return r != null && r.Usable;
        }

        /// <summary>The usable buildings for one Dvergr role.</summary>
        public static IEnumerable<string> For(string role)
        {
            // The role must match a trimmed entry exactly, case included. Only Usable rows are
            // listed, whatever roles other rows carry.
            return Survey.Where(r => r.Usable && r.Roles.Contains(role ?? "")).Select(r => r.Name);
        }

        /// <summary>
        /// Why this name is not a building the seat may carve for `role`, in the
        /// words the seat puts in the bill or the report: "a ruin", "a dungeon
        /// entrance", "not a building (...)", "not for a town plot (...)".
        /// Null when the name is a usable building for that role.
        /// </summary>
        public static string Refusal(string name, string role)
        {
            var r = Find(name);
            // An unknown or mistyped name is refused before any kind or role check.
            if (r == null) return "not a reviewed Mistlands Dvergr building (P-VAMP-96 survey)";
            // A refusal by kind wins over a role mismatch, so a ruin is always reported as "a
            // ruin", whatever role is asked for.
            if (!r.Usable)
            {
                switch (r.Kind)
                {
                    case Kind96.Ruin: return "a ruin";
                    case Kind96.Dungeon: return "a dungeon entrance";
                    // Everything that reaches default is IntactNotHere or NotABuilding, and the
                    // ternary tells the two apart. Both quote the row's Note.
                    default: return r.Kind == Kind96.NotABuilding ? "not a building (" + r.Note + ")" : "not for a town plot (" + r.Note + ")";
                }
            }
            // For example, Mistlands_GuardTower2_new asked for "hall" gives "not a hall building
            // (house)". A null role is printed as "?" but matched as an empty string.
            if (!r.Roles.Contains(role ?? "")) return "not a " + (role ?? "?") + " building (" + string.Join(", ", r.Roles) + ")";
            return null;
        }

        /// <summary>
        /// The Valheim pieces a town plot does NOT carry: prefix families first,
        /// then prefab names that fit no pattern.
        /// </summary>
        public static readonly string[] LeftOutPrefixes = new string[]
        {
            "Spawner_", "TreasureChest_", "Pickable_", "LevelTerrain", "GuidePoint", "smoke_area", "DG_", "Gateway", "ExteriorGateway",
        };

        /// <summary>Prefab names a town plot leaves out: the Dvergr guardstone.</summary>
        public static readonly string[] LeftOutNames = new string[] { "dverger_guardstone" };

        /// <summary>Is this the prefab (engine suffix or not) a town plot leaves out: a spawner, a chest, loot, terrain, dungeon markers, mist?</summary>
        public static bool LeftOut(string prefab)
        {
            var p = Blueprint47.CleanName(prefab);
            // A name that cleans to nothing is left out rather than written as a nameless row. In
            // FromPieces it also adds to leftOut.
            if (p.Length == 0) return true;
            // Matching is ordinal and case-sensitive. "ExteriorGateway" does not start with
            // "Gateway", so it needs its own entry.
            return LeftOutNames.Contains(p) || LeftOutPrefixes.Any(x => p.StartsWith(x, StringComparison.Ordinal));
        }

        /// <summary>A spawner piece: kept out of the blueprint.</summary>
        public static bool IsSpawner(string prefab)
        {
            return Blueprint47.CleanName(prefab).StartsWith("Spawner_", StringComparison.Ordinal);
        }

        /// <summary>
        /// One piece of a carved Dvergr building as its blueprint row would carry
        /// it: prefab name, position, rotation, scale.
        /// </summary>
        public sealed class Piece96
        {
            public string Prefab = "";
            public float X, Y, Z;
            public Q47 Rot = Q47.Identity;
            public float Scale = 1f;
        }

        /// <summary>
        /// Pieces to a blueprint. LeftOut pieces are skipped and counted in
        /// leftOut; the spawners among them are also counted in spawners.
        /// </summary>
        public static BlueprintFile47 FromPieces(string name, IEnumerable<Piece96> pieces, out int leftOut, out int spawners)
        {
            leftOut = 0;
            spawners = 0;
            // A null name becomes empty. Creator is fixed for every blueprint built here.
            var b = new BlueprintFile47 { Format = BlueprintFormat47.Blueprint, Name = name ?? "", Creator = "Valheim" };
            foreach (var p in pieces ?? Enumerable.Empty<Piece96>())
            {
                // Null pieces are dropped without touching either count.
                if (p == null) continue;
                // Every skipped piece counts in leftOut, and spawners counts only the Spawner_
                // pieces among them, so spawners never exceeds leftOut. A Spawner_ name always
                // matches LeftOutPrefixes, so the check only needs to run inside this branch.
                if (LeftOut(p.Prefab)) { leftOut++; if (IsSpawner(p.Prefab)) spawners++; continue; }
                // A zero or negative scale falls back to 1, so a piece given 0 or -2 keeps its
                // authored size. The one value is applied to all three axes.
                var s = p.Scale > 0f ? p.Scale : 1f;
                b.Pieces.Add(new BlueprintPiece47
                {
                    Name = Blueprint47.CleanName(p.Prefab),
                    PosX = p.X, PosY = p.Y, PosZ = p.Z,
                    Rot = p.Rot.Normalized(),
                    ScaleX = s, ScaleY = s, ScaleZ = s,
                });
            }
            return b;
        }

        /// <summary>
        /// The "loc:" keys a list text maps to, each once.
        /// </summary>
        public static List<string> KeysIn(string listText)
        {
            // Keys from every entry the list text maps to are pooled. Only those starting with
            // "loc:" (case-sensitive) are kept, and each key appears once however many entries
            // name it.
            return VillageBuildings81.Parse(listText, null, null).Values.SelectMany(v => v).Where(k => k.StartsWith("loc:", StringComparison.Ordinal)).Distinct().ToList();
        }
    }
}
