using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // What a blueprint is, judged from two facts the file states for certain:
    // each piece named, and where it is.
    public static class BuildingCheck81
    {
        // Roof that must cover the inside.
        public const float MinRoofCover = 0.9f;

        // A floor this far above the lowest frame, with legs reaching below it, is on stilts.
        public const float StiltRise = 1.2f;

        // A piece standing on the roof sticks out above its low sides.
        public const float LooseAbove = 0.25f;

        // The smallest gap in the walls that counts as a doorway.
        public const float MinDoorway = 1.4f;

        public const float SmokeVent = 2.5f;

        public static char RoleOf(string prefab)
        {
            Shape49 shape;
            if (Shapes49.TryGet(prefab, out shape)) return shape.Role;

            // A prefab the shape table does not know: read its name the way its author wrote it.
            string n = (prefab ?? "").ToLowerInvariant();
            // The order decides names that hold several words: "roof" with "wall" gives 'g', and
            // "door" wins over "floor" or "wall".
            if (n.Contains("roof")) return n.Contains("wall") ? 'g' : 'r';
            if (n.Contains("door") || n.Contains("gate")) return 'o';
            if (n.Contains("floor")) return 'f';
            if (n.Contains("wall")) return 'w';
            if (n.Contains("beam")) return 'b';
            if (n.Contains("pole") || n.Contains("pillar")) return 'p';
            if (n.Contains("stair") || n.Contains("ladder")) return 's';
            // 'x' is not among the frame roles, so unknown pieces only count when no frame exists.
            return 'x';
        }

        // Roles that make up the frame of a building.
        private const string Structural = "wkngofrctsbpaz";

        // The ground a building sits on: the lowest point of its actual frame, floors,
        // walls and roof.  Everything else hangs off that.
        public static float BaseYOf(IEnumerable<BlueprintPiece47> pieces)
        {
            // Null or unnamed pieces are ignored. With nothing left, the base is 0.
            List<BlueprintPiece47> all = (pieces ?? Enumerable.Empty<BlueprintPiece47>())
                .Where(p => p != null && !string.IsNullOrEmpty(p.Name)).ToList();
            if (all.Count == 0) return 0f;

            // A blueprint without any frame is measured by all of its pieces.
            List<BlueprintPiece47> structure = all.Where(p => Structural.IndexOf(RoleOf(p.Name)) >= 0).ToList();
            if (structure.Count == 0) structure = all;

            float baseY = float.MaxValue;
            foreach (BlueprintPiece47 p in structure) baseY = Math.Min(baseY, BoxOf(p).MinY);
            return R2(baseY);
        }

        // A piece's true extent: the eight corners of its shape measured where they land,
        // not the pivot it sits on.
        struct Box
        {
            public float MinY, MaxY;
            public float[] Xs, Zs;
            public float Yaw;
            // The same eight corners measured along the piece's own axes instead.
            public float LoX, HiX, LoZ, HiZ, Px, Pz;   // Px/Pz: the piece's pivot, for coverage
            public float AlongX;              // half its length, centred on the pivot
        }

        private static Box BoxOf(BlueprintPiece47 p)
        {
            // A piece without a known shape is a small cube standing on its pivot.
            float mnx = -0.1f, mny = 0f, mnz = -0.1f, mxx = .1f, mxy = .2f, mxz = .1f;
            Shape49 shape;
            if (Shapes49.TryGet(p.Name, out shape))
            {
                mnx = (float)shape.Min.X; mny = (float)shape.Min.Y; mnz = (float)shape.Min.Z;
                mxx = (float)shape.Max.X; mxy = (float)shape.Max.Y; mxz = (float)shape.Max.Z;
            }
            float scale = Blueprint47.UniformScale(p);

            Box b = new Box { MinY = float.MaxValue, MaxY = float.MinValue, Xs = new float[8], Zs = new float[8], Px = p.PosX, Pz = p.PosZ };
            b.Yaw = RealPiece51R.YawOf(p.Rot);
            // The corners measured in the piece's own frame as well, turned back by its yaw.
            Q47 local = Q47.Yaw(-b.Yaw).Mul(p.Rot).Normalized();
            {
                b.LoX = b.LoZ = float.MaxValue; b.HiX = b.HiZ = float.MinValue;
                int n = 0;
                // 2 × 2 × 2 corners fill exactly the eight slots of Xs and Zs.
                foreach (float x in new[] { mnx, mxx })
                foreach (float y in new[] { mny, mxy })
                foreach (float z in new[] { mnz, mxz })
                {
                    p.Rot.Rotate(x * scale, y * scale, z * scale, out float rx, out float ry, out float rz);
                    b.Xs[n] = p.PosX + rx; b.Zs[n] = p.PosZ + rz;
                    n++;
                    b.MinY = Math.Min(b.MinY, p.PosY + ry); b.MaxY = Math.Max(b.MaxY, p.PosY + ry);
                    local.Rotate(x * scale, y * scale, z * scale, out float ax, out float ay, out float az);
                    b.LoX = Math.Min(b.LoX, ax); b.HiX = Math.Max(b.HiX, ax);
                    b.LoZ = Math.Min(b.LoZ, az); b.HiZ = Math.Max(b.HiZ, az);
                }
                // This is taken from the unturned shape. An X span of -1 to 1 at scale 1 gives 1.
                b.AlongX = (mxx - mnx) * scale / 2f;
                return b;
            }
        }

        // Whether a standing point is under a roofing piece: it is measured inside the
        // piece's own footprint, turned with its own yaw.
        private static bool Covers(Box b, float x, float z)
        {
            float lx = x - b.Px, lz = z - b.Pz;
            // The yaw is in degrees. At yaw 90, an offset of (1, 0) lands at local (0, 1).
            double rad = -b.Yaw * Math.PI / 180.0;
            float ox = (float)(lx * Math.Cos(rad) + lz * Math.Sin(rad));
            float oz = (float)(-lx * Math.Sin(rad) + lz * Math.Cos(rad));
            // The 0.01 slack counts points on the edge as covered.
            return ox >= b.LoX - .01f && ox <= b.HiX + .01f && oz >= b.LoZ - .01f && oz <= b.HiZ + .01f;
        }

        public static BuildingInfo81 Analyse(BlueprintFile47 bp, string source, string name, string file = "")
        {
            BuildingInfo81 i = new BuildingInfo81 {
                Source = source ?? "", Name = name ?? "", File = file ?? "",
                Key = BuildingSources81.Key(source, name)
            };
            i.Creator = ((bp != null ? bp.Creator : null) ?? "").Trim();
            HouseDesign51 d = i.Design;
            d.Name = i.Key;
            d.File = i.File;
            d.Source = BuildingSources81.SourceWord(i.Source);

            // Null parts join as empty. Underscores and hyphens become spaces, so
            // "vg_house_ruined_log" yields the word "ruined".
            string said = (name + " " + Path.GetFileNameWithoutExtension(file ?? "") + " " + (bp != null ? bp.Name : null))
                .ToLowerInvariant().Replace('_', ' ').Replace('-', ' ');
            // The match is on whole words only, so "ruinous" is not a ruin.
            i.Ruin = said.Split(' ').Any(w => RuinWords.Contains(w));

            if (bp == null || bp.Pieces.Count == 0) { i.Notes.Add("no pieces"); return i; }
            // Unnamed pieces are dropped here, so role[k] and box[k] below always describe
            // pieces[k].
            List<BlueprintPiece47> pieces = bp.Pieces.Where(p => !string.IsNullOrEmpty(p.Name)).ToList();
            i.Pieces = d.Pieces = pieces.Count;
            i.CollapsePieces = Collapse93.FromBlueprint(pieces);
            i.TerrainMods = DesignGround96.Mods(bp.TerrainLines);

            // Measured once; every query below reads these.
            List<char> role = pieces.Select(p => RoleOf(p.Name)).ToList();
            List<Box> box = pieces.Select(BoxOf).ToList();

            // Size and shape take whatever of the frame is there; without any frame,
            // all of the pieces.
            List<int> structuralAll = Enumerable.Range(0, pieces.Count)
                .Where(i2 => Structural.IndexOf(role[i2]) >= 0).ToList();
            if (structuralAll.Count == 0) structuralAll = Enumerable.Range(0, pieces.Count).ToList();

            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (int i2 in structuralAll)
            {
                Box b = box[i2];
                for (int c = 0; c < 8; c++)
                {
                    minX = Math.Min(minX, b.Xs[c]); maxX = Math.Max(maxX, b.Xs[c]);
                    minZ = Math.Min(minZ, b.Zs[c]); maxZ = Math.Max(maxZ, b.Zs[c]);
                }
                minY = Math.Min(minY, b.MinY); maxY = Math.Max(maxY, b.MaxY);
            }
            d.Width = R2(maxX - minX); d.Depth = R2(maxZ - minZ); d.Height = R2(maxY - minY);
            d.CentreX = R2((minX + maxX) / 2f); d.CentreZ = R2((minZ + maxZ) / 2f);
            d.BaseY = R2(minY);

            for (int i2 = 0; i2 < pieces.Count; i2++) if (HouseRoles51R.IsAnyBed(pieces[i2].Name)) i.Beds++;
            d.Beds = i.Beds;

            // The floor the building stands on: the level most floor pieces share, the
            // lower one where two levels share as many.  A floor well above the lowest
            // frame, with poles or girders reaching below it, is on stilts.
            List<int> floors = Enumerable.Range(0, pieces.Count).Where(i2 => role[i2] == 'f').ToList();
            float groundTop = minY;
            if (floors.Count > 0)
            {
                float lowestBottom = floors.Min(i2 => box[i2].MinY);
                i.FloorRise = R2(lowestBottom - minY);
                // Floor tops are rounded to 0.1 and the most common one wins, with ties going to
                // the lower. Tops of 3.0, 3.0, 6.0, 6.0 and 9.0 give 3.0.
                groundTop = floors.GroupBy(i2 => (float)Math.Round(box[i2].MaxY, 1))
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
                // A leg must reach more than 0.5 below the lowest floor's bottom. Rise alone does
                // not make stilts.
                bool legs = Enumerable.Range(0, pieces.Count).Any(i2 =>
                    (role[i2] == 'p' || role[i2] == 'k') && box[i2].MinY < lowestBottom - .5f);
                i.Stilts = i.FloorRise >= StiltRise && legs;
            }
            // A name that says "stilt" is what it is, whichever piece carries it.
            if (said.Contains("stilt")) i.Stilts = true;

            List<int> walls = Enumerable.Range(0, pieces.Count)
                .Where(i2 => role[i2] == 'w' || role[i2] == 'k' || role[i2] == 'o').ToList();
            List<int> roofing = Enumerable.Range(0, pieces.Count)
                .Where(i2 => role[i2] == 'r' || role[i2] == 'c' || role[i2] == 't').ToList();
            i.Walls = walls.Count; i.RoofPieces = roofing.Count;

            if (roofing.Count > 0)
            {
                float roofTop = roofing.Max(i2 => box[i2].MaxY);
                float roofLow = roofing.Min(i2 => box[i2].MinY);

                // Beams and poles reaching above the roof, and walls standing on it.
                foreach (int i2 in structuralAll)
                {
                    char r = role[i2];
                    if ((r == 'b' || r == 'p') && box[i2].MaxY > roofTop + LooseAbove)
                    {
                        i.LooseRoof = true; i.Notes.Add(pieces[i2].Name + " sticks out above the roof");
                        break;
                    }
                    if ((r == 'w' || r == 'k') && box[i2].MinY >= roofLow + .5f && box[i2].MaxY > roofTop + LooseAbove)
                    {
                        i.LooseRoof = true; i.Notes.Add(pieces[i2].Name + " stands on the roof");
                        break;
                    }
                }
            }

            // How much of the inside the roof covers: a half-metre grid inside the walls,
            // each point under a roofing piece or not.  Points close to a bed are left out.
            if (walls.Count > 0)
            {
                // The grid is inset 0.5 from the outermost wall pivots. Walls from x 0 to 6 give
                // columns 0.5 to 5.5, eleven in all.
                float x0 = walls.Min(i2 => pieces[i2].PosX) + .5f, x1 = walls.Max(i2 => pieces[i2].PosX) - .5f;
                float z0 = walls.Min(i2 => pieces[i2].PosZ) + .5f, z1 = walls.Max(i2 => pieces[i2].PosZ) - .5f;
                int cells = 0, covered = 0;
                List<BlueprintPiece47> beds = Enumerable.Range(0, pieces.Count)
                    .Where(i2 => role[i2] == 'h').Select(i2 => pieces[i2]).ToList();
                if (x1 > x0 && z1 > z0)
                {
                    // The 0.001 slack lets the last column survive float drift from repeated
                    // adding of 0.5.
                    for (float x = x0; x <= x1 + .001f; x += .5f)
                    {
                        for (float z = z0; z <= z1 + .001f; z += .5f)
                        {
                            // 6.25 is 2.5 squared. Comparing squared distances drops every point
                            // within 2.5 of such a piece without a square root.
                            if (beds.Any(f => (f.PosX - x) * (f.PosX - x) + (f.PosZ - z) * (f.PosZ - z) <= 6.25f)) continue;
                            cells++;
                            if (roofing.Any(i2 => Covers(box[i2], x, z))) covered++;
                        }
                    }
                }
                // With no cells to judge, roofing alone decides the cover. Otherwise, for example,
                // 45 of 50 gives 0.9.
                i.RoofCover = cells == 0 ? (roofing.Count > 0 ? 1f : 0f) : R2((float)covered / cells);
            }
            else
            {
                // Without walls there is no inside, so the cover is zero.
                i.RoofCover = 0f;
            }

            // Door pieces: each one counted, and the building's side it stands nearest
            // answers where the entrance is.
            float doorReach = float.MaxValue;
            for (int i2 = 0; i2 < pieces.Count; i2++)
            {
                BlueprintPiece47 p = pieces[i2];
                // A window is not a door: the name says which it is.
                if (p.Name.ToLowerInvariant().Contains("window") || !HouseRoles51R.IsDoor(p.Name, null)) continue;
                i.Doors++;
                // Each door's distance to each side of the frame's bounds, in the same order as
                // sides. The nearest over all doors answers; all doors are still counted.
                float[] outward = { maxZ - p.PosZ, p.PosX - minX, p.PosZ - minZ, maxX - p.PosX };
                Side[] sides = { Side.PlusZ, Side.MinusX, Side.MinusZ, Side.PlusX };
                for (int k = 0; k < 4; k++)
                {
                    // The nearest side so far answers it.
                    if (outward[k] < doorReach - 0.01f)
                    {
                        doorReach = outward[k];
                        d.DoorSide = sides[k];
                        // The offset runs along the side, measured from the building's centre.
                        d.DoorAt = R2(sides[k] == Side.PlusZ || sides[k] == Side.MinusZ
                            ? p.PosX - d.CentreX : p.PosZ - d.CentreZ);
                        i.DoorBy = "door piece";
                    }
                }
            }
            if (!i.DoorFound && walls.Count > 0) Doorway(i, pieces, role, box, walls, groundTop);

            if (!i.DoorFound)
            {
                d.DoorSide = Side.MinusZ; d.DoorAt = float.NaN;
                i.Notes.Add("no door or doorway found");
            }
            else if (!float.IsNaN(d.DoorAt) && (d.DoorSide == Side.PlusZ || d.DoorSide == Side.MinusX))
            {
                // This flip also applies to a doorway's offset. An open-sided building keeps 0,
                // and a missing door keeps NaN, which is why NaN is tested first.
                d.DoorAt = -d.DoorAt;       // CentreX/CentreZ measure towards east/south, DoorAt towards west/north
            }
            d.Kind = "whole";
            d.Author = i.Creator;
            return i;
        }

        // Where there is no door piece: the side of the ground-level walls with the widest
        // gap, at least a doorway wide.
        private static void Doorway(BuildingInfo81 i, List<BlueprintPiece47> pieces, List<char> role, List<Box> box, List<int> walls, float floorTop)
        {
            List<int> level = walls.Where(i2 => Math.Abs(box[i2].MinY - floorTop) <= .45f).ToList();
            // The caller passes at least one wall. If none reach 0.2 above the floor, nothing
            // encloses it.
            if (level.Count == 0 && walls.All(i2 => box[i2].MaxY <= floorTop + .2f))
            {
                // No wall reaches above the floor: the building is open on every side.
                i.DoorBy = "open sides"; i.Design.DoorSide = Side.MinusZ; i.Design.DoorAt = 0f;
                return;
            }
            // Too few walls at the floor: the lowest row of walls is taken instead.
            if (level.Count < 3)
            {
                float floor = walls.Min(i2 => box[i2].MinY);
                level = walls.Where(i2 => box[i2].MinY <= floor + .45f).ToList();
            }
            // The extent comes from wall pivots, not corners, so a span may start before extentLo.
            // A negative gap then simply never wins.
            float minX = level.Min(i2 => pieces[i2].PosX), maxX = level.Max(i2 => pieces[i2].PosX);
            float minZ = level.Min(i2 => pieces[i2].PosZ), maxZ = level.Max(i2 => pieces[i2].PosZ);

            HouseDesign51 d = i.Design;
            float reach = 0f;
            // The order matters: on an equal gap the earlier side wins.
            foreach (Side side in new[] { Side.MinusZ, Side.PlusX, Side.PlusZ, Side.MinusX })
            {
                bool alongZ = side == Side.MinusZ || side == Side.PlusZ;
                float edge = side == Side.MinusX ? minX : side == Side.PlusZ ? maxZ : side == Side.MinusZ ? minZ : maxX;
                float extentLo = alongZ ? minX : minZ, extentHi = alongZ ? maxX : maxZ;
                if (extentHi - extentLo < MinDoorway) continue;

                // Where the side's walls stand, across the side.
                List<float[]> ext = new List<float[]>();
                foreach (int i2 in level)
                {
                    BlueprintPiece47 p = pieces[i2];
                    float o = alongZ ? p.PosZ : p.PosX, a = alongZ ? p.PosX : p.PosZ;
                    // Only walls within 0.6 of this side's line count as part of it.
                    if (Math.Abs(o - edge) > .6f) continue;
                    // Taken modulo 180 because a wall turned half round stands on the same line.
                    float rot = box[i2].Yaw % 180;
                    // Sides running along X keep only walls whose yaw is within 45 degrees of 0 or
                    // 180. Sides running along Z keep those within 45 degrees of 90.
                    if ((rot < 45 || rot > 135) != alongZ) continue;     // across the wall, not along it
                    ext.Add(new[] { a - box[i2].AlongX, a + box[i2].AlongX });
                }
                // This walks the wall spans from low to high, with lo as the end of cover so far.
                // For example, a side from 0 to 6 with spans [0,2] and [3.5,6] gives a gap of 1.5
                // centred at 2.75.
                float lo = extentLo, gap = 0f, at = 0f;
                foreach (float[] e in ext.OrderBy(s => s[0]))
                {
                    if (e[0] - lo > gap) { gap = e[0] - lo; at = (e[0] + lo) / 2f; }
                    // Max keeps overlapping spans from pulling lo back, so a gap is never counted
                    // twice.
                    lo = Math.Max(lo, e[1]);
                }
                // This is the stretch between the last wall and the far end of the side.
                if (extentHi - lo > gap) { gap = extentHi - lo; at = (extentHi + lo) / 2f; }
                // A later side must beat the best gap by more than 0.01. Ties go to the earlier
                // side in the order above.
                if (gap < MinDoorway || gap <= reach + .01f) continue;
                reach = gap; d.DoorSide = side; i.DoorBy = "doorway"; d.DoorAt = R2(at - (alongZ ? d.CentreX : d.CentreZ));
            }
        }

        public static string Refusal(BuildingInfo81 b, VillageBiome51 biome, string role)
        {
            return Refusal(b, biome, role, true);
        }

        // Why a building may not stand in a village of this biome in this role, or null.
        public static string Refusal(BuildingInfo81 b, VillageBiome51 biome, string role, bool approval)
        {
            // The rules always come first. The approval check runs only when they pass and
            // approval is asked.
            string why = RuleRefusal(b, biome, role);
            if (why == null)
            {
                if (!approval) return null;
                why = Approvals94.Refusal(b, null);
            }
            return why;
        }

        private static string RuleRefusal(BuildingInfo81 b, VillageBiome51 biome, string role)
        {
            // The first reason that matches is the one given.
            if (b == null) return "not installed";
            if (Array.IndexOf(BuildingSources81.All, b.Source) < 0) return "not an allowed source";
            if (BuildingSources81.RefusedPath(b.File)) return "a Valheim City Builder / World Edit file (removed from the server)";
            if (b.Source == "vv" && Vvb81.IsTemplate(b.Name)) return "a whole Vikings Village template, not one building";
            if (b.Pieces == 0) return "no pieces";
            // This source returns here, so the ruin, stilt, roof and door rules below never apply
            // to it.
            if (b.Source == "loc") return DvergrBuildings96.Refusal(b.Name, role) ?? RuntimeChecks96.Refusal(b, null);
            if (b.Ruin) return "a ruin";
            if (b.LooseRoof) return "pieces loose above the roof";
            if (b.Stilts && biome != VillageBiome51.Swamp) return "on stilts outside the Swamp";
            if (b.Source == "pb" && b.Collapse != null && b.Collapse.Verdict == CollapseVerdict93.Collapses && !CollapseOverrule96.Covers(b, null))
                return "would collapse (" + b.Collapse.FallCount.ToString() + (b.Collapse.FallCount == 1 ? " piece falls" : " pieces fall") + ")";
            string runtime = RuntimeChecks96.Refusal(b, null);
            if (runtime != null) return runtime;
            // Other roles need no roof, door or bed.
            if (role == "house" || role == "hall" || role == "workshop")
            {
                // A cover of 0.62 reads "62 % covered".
                if (!b.ClosedRoof) return "no closed roof (" + Math.Round((double)(b.RoofCover * 100f)).ToString() + " % covered)";
                if (!b.DoorFound) return "no door or doorway";
                if (role == "house" && b.Beds == 0) return "no bed (a house is a settler's home)";
            }
            return null;
        }

        private static float R2(float v)
        {
            return (float)Math.Round(v, 2);
        }

        public static readonly string[] RuinWords = { "ruin", "ruins", "ruined", "abandoned", "broken", "destroyed", "wreck", "derelict" };
    }
}
