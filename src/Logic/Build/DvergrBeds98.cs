using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;
using ZaltaVel.Logic.Settlements43;

namespace ZaltaVel.Logic.Build
{
    // Dvergr towers with real beds. The Dvergr layouts place "Dvergr Bed" furniture
    // props (dvergrprops_bed), which do not count as beds.
    //
    // Two-step reading: the Dvergr props first - each one on a floor, away from the
    // doors and not overlapping an earlier spot becomes a bed spot with its own yaw -
    // then, when no prop is usable, the free-floor finder. The props at the spots are
    // replaced by regular Bed pieces; all other pieces are kept as they are.
    public static class DvergrBeds98
    {
        public const string PropBed = "dvergrprops_bed";
        // The prefab placed for a real bed.
        public const string Bed = "bed";
        // At most this many beds per tower.
        public const int MaxBeds = 4;
        // Height tolerance for a prop standing on a floor.
        public const double FloorTolerance = 0.15;
        // A prop closer than this (flat distance) to a door is skipped.
        public const double DoorClear = 2.0;

        public static bool IsTower(string name)
        {
            DvergrBuildings96.Row96 row = DvergrBuildings96.Find(name);
            // Unknown names, unusable rows and rows without the "house" role are not towers.
            return row != null && row.Usable && row.Roles.Contains("house");
        }

        public static bool IsDoor(string prefab)
        {
            // Any piece whose cleaned name contains "door", in any case, counts as a door.
            return Blueprint47.CleanName(prefab).IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Bed spots: the usable Dvergr bed props (lowest first), or else the free-floor
        // finder's beds. The note says how the spots were found or why there are none.
        public static List<KeyValuePair<BedSpot53, BlueprintPiece47>> Spots(IList<BlueprintPiece47> pieces, out string note)
        {
            List<KeyValuePair<BedSpot53, BlueprintPiece47>> result = new List<KeyValuePair<BedSpot53, BlueprintPiece47>>();
            // With no pieces the free-floor finder is not run either.
            if (pieces == null || pieces.Count == 0) { note = "no pieces"; return result; }
            // Only structural pieces that placed Ok serve as floors.
            List<Checks49.Placed> floors = BedFinder53.Place(pieces).Where(p => p.Ok && BedFinder53.Structural(p.Role)).ToList();
            List<BlueprintPiece47> doorPieces = pieces.Where(p => p != null && IsDoor(p.Name)).ToList();
            List<Obb49> spotBoxes = new List<Obb49>();
            int propCount = 0, skipAir = 0, skipDoor = 0, skipTight = 0;
            // Lowest first, then X, then Z, so the same layout always gives the same beds, filling
            // lower floors first.
            foreach (BlueprintPiece47 prop in pieces.Where(x => x != null && Blueprint47.CleanName(x.Name) == PropBed)
                .OrderBy(x => x.PosY)
                .ThenBy(x => x.PosX)
                .ThenBy(x => x.PosZ))
            {
                propCount++;
                if (result.Count >= MaxBeds) break;
                // A bed prop by a door (within 3 m in height and DoorClear flat) is skipped.
                if (doorPieces.Any(d =>
                    Math.Abs(d.PosY - prop.PosY) <= 3.0
                    && Flat(d.PosX - prop.PosX, d.PosZ - prop.PosZ) < DoorClear))
                { skipDoor++; continue; }
                if (!OnFloor(prop.PosX, prop.PosY, prop.PosZ, floors)) { skipAir++; continue; }
                BedSpot53 spot = new BedSpot53
                {
                    X = R(prop.PosX), Y = R(prop.PosY), Z = R(prop.PosZ),
                    Yaw = KitMath.NormYaw((float)Math.Round(RoundTrip47.YawOf(prop.Rot.Normalized()), 1))
                };
                Obb49 box = BedFinder53.BedBox(spot);
                // Only positive overlap depth rejects a spot, so touching boxes are allowed. A
                // spot without a box is kept but never checked against later spots.
                if (box != null && spotBoxes.Any(b => Obb49.Depth(box, b) > 0))
                { skipTight++; continue; }
                if (box != null) spotBoxes.Add(box);
                result.Add(new KeyValuePair<BedSpot53, BlueprintPiece47>(spot, prop));
            }
            // Any usable prop means the free-floor finder is never run.
            if (result.Count > 0)
            {
                note = result.Count + " bed(s) in place of the Dvergr bed props (" + propCount + " found"
                    + Skipped(skipAir, skipDoor, skipTight) + ")";
                return result;
            }
            // No usable Dvergr bed prop: the free-floor finder, on the pieces without the props.
            FloorSurvey53 s = BedFinder53.Survey(pieces.Where(x => x != null
                && Blueprint47.CleanName(x.Name) != PropBed).ToList(), 2, 40f);
            // Finder spots carry no prop, so WithBeds removes nothing for them and only adds beds.
            foreach (BedSpot53 spot in s.Beds.Take(MaxBeds)) result.Add(new KeyValuePair<BedSpot53, BlueprintPiece47>(spot, null));
            note = result.Count > 0
                ? result.Count + " bed(s) from the free-floor finder (" + (propCount == 0 ? "no Dvergr bed props"
                    : propCount + " Dvergr bed prop(s), none usable" + Skipped(skipAir, skipDoor, skipTight)) + ")"
                : "no bed spot (" + (propCount == 0 ? "no Dvergr bed props" : propCount + " Dvergr bed prop(s), none usable"
                    + Skipped(skipAir, skipDoor, skipTight)) + "; free-floor finder: " + (s.Note.Length > 0 ? s.Note : "nothing") + ")";
            return result;
        }

        // The tower blueprint with its Dvergr bed props at the spots replaced by regular
        // Bed pieces; all other pieces and lines are copied as they are. The given
        // blueprint is returned unchanged when it is no tower or has no bed spot.
        public static BlueprintFile47 WithBeds(string name, BlueprintFile47 bp, out string note)
        {
            note = "";
            // A non-tower or null blueprint comes back as given, with an empty note.
            if (bp == null || !IsTower(name)) return bp;
            List<KeyValuePair<BedSpot53, BlueprintPiece47>> spots = Spots(bp.Pieces, out note);
            if (spots.Count == 0) return bp;
            // Removes only the props chosen as spots. Other props of the same name stay in place.
            HashSet<BlueprintPiece47> skip = new HashSet<BlueprintPiece47>(spots.Where(s => s.Value != null).Select(s => s.Value));
            // The given blueprint is left as it was. The new one gets the kept pieces first, then
            // the new beds at the end.
            BlueprintFile47 clone = new BlueprintFile47
            {
                Format = bp.Format, Name = bp.Name, Creator = bp.Creator, Description = bp.Description, Category = bp.Category
            };
            clone.SnapPoints.AddRange(bp.SnapPoints);
            clone.TerrainLines.AddRange(bp.TerrainLines);
            clone.VgLines.AddRange(bp.VgLines);
            foreach (BlueprintPiece47 p in bp.Pieces) if (!skip.Contains(p)) clone.Pieces.Add(p);
            foreach (KeyValuePair<BedSpot53, BlueprintPiece47> spot in spots)
                clone.Pieces.Add(new BlueprintPiece47
                {
                    Name = Bed,
                    Category = "Furniture",
                    PosX = spot.Key.X, PosY = spot.Key.Y, PosZ = spot.Key.Z,
                    Rot = Q47.Yaw(spot.Key.Yaw).Normalized()
                });
            return clone;
        }

        // Regular SettlerBeds beds in a (possibly replaced) blueprint.
        public static int Beds(BlueprintFile47 bp)
        {
            return bp == null ? 0 : bp.Pieces.Count(p => p != null && SettlerBeds52_2.IsBed(Blueprint47.CleanName(p.Name)));
        }

        static bool OnFloor(float x, float y, float z, List<Checks49.Placed> floors)
        {
            // The prop's height must be within FloorTolerance of a floor's top, and X/Z inside
            // that floor grown by 0.05 on each side. Top 10.0: 10.12 counts, 10.2 does not.
            return floors.Any(f => Math.Abs(f.Box.Max.Y - y) <= FloorTolerance
                && x >= f.Box.Min.X - 0.05 && x <= f.Box.Max.X + 0.05
                && z >= f.Box.Min.Z - 0.05 && z <= f.Box.Max.Z + 0.05);
        }

        static double Flat(double dx, double dz) { return Math.Sqrt(dx * dx + dz * dz); }

        static float R(float v) { return (float)Math.Round(v, 2); }

        static string Skipped(int air, int door, int tight)
        {
            List<string> parts = new List<string>();
            if (air > 0) parts.Add(air + " not on a floor");
            if (door > 0) parts.Add(door + " by a door");
            if (tight > 0) parts.Add(tight + " too close to another bed");
            // Empty when nothing was skipped, so the note has no "; skipped:" part.
            return parts.Count == 0 ? "" : "; skipped: " + string.Join(", ", parts.ToArray());
        }
    }
}
