using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZaltaVel.Logic.Layouts47
{
    /// <summary>
    /// Helpers shared by every part that reads a parsed layout. Every offset adjusts a copy, and
    /// missing markers fall back to deterministic geometry.
    /// </summary>
    public static class LayoutRead47
    {
        /// <summary>Part prefix naming a guard spot (\u00a7 5.2).</summary>
        public const string SpotPart = "spot:";

        public static List<LayoutMarker47> Markers(LayoutFile47 l, string type)
        {
            List<LayoutMarker47> hits = new List<LayoutMarker47>();
            if (l == null) return hits;
            // String equality is ordinal, and hits keep file order.
            foreach (LayoutMarker47 m in l.Markers) if (m.Type == type) hits.Add(m);
            return hits;
        }

        public static LayoutMarker47 First(LayoutFile47 l, string type, string data = null)
        {
            if (l == null) return null;
            // A null data argument matches markers with any data.
            foreach (LayoutMarker47 m in l.Markers)
                if (m.Type == type && (data == null || m.Data == data)) return m;
            return null;
        }

        public static LayoutFile47 Copy(LayoutFile47 l)
        {
            // The source and all its arrays must be non-null. The arrays are cloned so Raised can
            // move the copy without moving the source.
            LayoutFile47 c = new LayoutFile47
            {
                Schema = l.Schema, Name = l.Name, Kind = l.Kind, Biome = l.Biome,
                Origin = (float[])l.Origin.Clone(), Radius = l.Radius, Ground = l.Ground
            };
            foreach (LayoutPiece47 p in l.Pieces) c.Pieces.Add(new LayoutPiece47
            {
                Prefab = p.Prefab, Pos = (float[])p.Pos.Clone(), Rot = (float[])p.Rot.Clone(),
                Scale = p.Scale, Part = p.Part, Floor = p.Floor, Indestructible = p.Indestructible,
                NoCollapse = p.NoCollapse
            });
            foreach (LayoutMarker47 m in l.Markers) c.Markers.Add(new LayoutMarker47
            {
                Type = m.Type, Pos = (float[])m.Pos.Clone(), Rot = (float[])m.Rot.Clone(),
                Data = m.Data, Floor = m.Floor
            });
            c.FloorLight.AddRange(l.FloorLight);
            c.Notes.AddRange(l.Notes);
            foreach (LayoutLocationRef47 r in l.Locations) c.Locations.Add(new LayoutLocationRef47
            {
                Location = r.Location, Pos = (float[])r.Pos.Clone(), Note = r.Note
            });
            return c;
        }

        /// <summary>
        /// A copy of the file with every piece and marker moved up by dy.
        /// <param name="keep">Markers it must not be applied to (StairBase)</param>
        /// </summary>
        public static LayoutFile47 Raised(LayoutFile47 l, float dy, Func<LayoutMarker47, bool> keep = null)
        {
            LayoutFile47 c = Copy(l);
            // Even with no offset the result is a copy, so callers may always change it.
            if (dy == 0f) return c;
            foreach (LayoutPiece47 p in c.Pieces) p.Pos[1] += dy;
            // Markers matched by keep stay at their authored height.
            foreach (LayoutMarker47 m in c.Markers) if (keep == null || !keep(m)) m.Pos[1] += dy;
            return c;
        }

        /// <summary>The height the layout was authored at - its own stair top (\u00a7 7.1). 200 without one.</summary>
        public static float EnochHeight(LayoutFile47 l)
        {
            LayoutMarker47 top = First(l, "stair-top");
            return top != null ? top.Pos[1] : 200f;
        }

        /// <summary>\u00a7 7.1 - every piece, every marker but the stair base, same amount; the city rises or falls.</summary>
        public static LayoutFile47 EnochAt(LayoutFile47 l, float height)
        {
            // The shift is the clamped target minus the authored stair top. With the top at 200
            // and a clamped target of 260, everything but the stair base rises 60.
            return Raised(l, Lairs45.EnochCity45.ClampHeight(height) - EnochHeight(l), m => m.Type == "stair-base");
        }

        /// <summary>
        /// The stair base and top positions, when the file carries both.
        /// </summary>
        public static bool StairAnchors(LayoutFile47 l, out float[] stairBase, out float[] stairTop)
        {
            LayoutMarker47 b = First(l, "stair-base"), t = First(l, "stair-top");
            // These are the markers' own arrays, not copies, so writing to them changes the file.
            stairBase = b != null ? b.Pos : null;
            stairTop = t != null ? t.Pos : null;
            return b != null && t != null;
        }

        /// <summary>
        /// \u00a7 7.1 - the pieces as giant parts and the markers as spots.
        /// </summary>
        public static Lairs45.GiantLayout45 ToGiant(LayoutFile47 l)
        {
            Lairs45.GiantLayout45 layout = new Lairs45.GiantLayout45();
            // A null file gives an empty layout.
            if (l == null) return layout;
            foreach (LayoutPiece47 p in l.Pieces)
                layout.Add(p.Prefab, Lairs45.GiantKind45.Giant,
                    p.Pos[0], p.Pos[1], p.Pos[2], p.Rot[0], p.Rot[1], p.Rot[2], p.Scale, "");
            // The marker type is not passed on. Every marker becomes a spot named by its data, at
            // scale 1.
            foreach (LayoutMarker47 m in l.Markers)
                layout.Add(m.Data ?? "", Lairs45.GiantKind45.Spot,
                    m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[0], m.Rot[1], m.Rot[2], 1f, "");
            return layout;
        }

        /// <summary>
        /// This file's own interior top. A file without one keeps the 6000 the shipped tower was
        /// authored at.
        /// </summary>
        public static float ZillahTop(LayoutFile47 l)
        {
            LayoutMarker47 g = First(l, "gateway", "in");
            // The "in" gateway sits one unit above the interior top, so a gateway at 6001 gives
            // 6000.
            return g != null ? g.Pos[1] - 1f : 6000f;
        }

        /// <summary>
        /// Floors by number - the light rows when the file carries them, else the floors its pieces and
        /// markers name.
        /// </summary>
        public static int Floors(LayoutFile47 l)
        {
            if (l == null) return 0;
            // Light rows win even if pieces or markers name higher floors.
            if (l.FloorLight.Count > 0) return l.FloorLight.Count;
            int top = -1;
            foreach (LayoutPiece47 p in l.Pieces) top = Math.Max(top, p.Floor);
            foreach (LayoutMarker47 m in l.Markers) top = Math.Max(top, m.Floor);
            // The count is the highest named floor plus one. Floors 0 and 3 give 4, and nothing
            // named gives 0.
            return top + 1;
        }

        /// <summary>
        /// \u00a7 7.2 - the tower raised so its interior top sits at the given height.
        /// NaN = 6000, a height = that height clamped to 3500..9000.
        /// </summary>
        public static LayoutFile47 ZillahAt(LayoutFile47 l, float interiorHeight)
        {
            // NaN gives 6000, 10000 gives 9000 and 3000 gives 3500. With the file's top at 6000
            // and a target of 7000, everything rises 1000.
            float height = float.IsNaN(interiorHeight) ? 6000f : Math.Max(3500f, Math.Min(9000f, interiorHeight));
            return Raised(l, height - ZillahTop(l), null);
        }

        /// <summary>\u00a7 7.2 for the tower classes. Top is this file's interior; Half comes from its floor footings.</summary>
        public static Lairs45.TowerLayout45 ToTower(LayoutFile47 l, Lairs45.TowerSettings45 config)
        {
            // There is at least one floor, so Half is never empty.
            int floors = Math.Max(1, Floors(l));
            Lairs45.TowerSettings45 s = config;
            s.Floors = floors;
            s.InteriorHeight = ZillahTop(l);
            Lairs45.TowerLayout45 tower = new Lairs45.TowerLayout45 { Settings = s, Top = s.InteriorHeight, Half = new float[floors] };
            for (int i = 0; i < floors; i++) tower.Half[i] = 0f;
            foreach (LayoutPiece47 p in l.Pieces)
            {
                // Parts with floor -1 go on floor 0, but only pieces with an in-range floor widen
                // Half.
                tower.Parts.Add(new Lairs45.TowerPart45(
                    p.Prefab, Lairs45.TowerPartKind45.Structure, Math.Max(0, p.Floor),
                    p.Pos[0], p.Pos[1], p.Pos[2], p.Rot[1], p.Rot[0]));
                // Half is the widest |x| or |z| on that floor, so pieces at x 4 and z -7 give 7.
                if (p.Floor >= 0 && p.Floor < floors)
                    tower.Half[p.Floor] = Math.Max(tower.Half[p.Floor],
                        Math.Max(Math.Abs(p.Pos[0]), Math.Abs(p.Pos[2])));
            }
            // +VG-71: a floor with no footing of its own still needs bounds.
            for (int f = 0; f < floors; f++)
                if (!(tower.Half[f] > 0f)) tower.Half[f] = Lairs45.ZillahTower45.HalfOf(f, floors);
            foreach (LayoutMarker47 m in l.Markers)
            {
                // Other marker types are ignored. For the altar, the door and each gateway slot, a
                // later marker replaces an earlier one. A gateway whose data is not "in" is the
                // exit.
                switch (m.Type)
                {
                    case "spawn":
                        tower.Parts.Add(new Lairs45.TowerPart45(m.Data ?? "",
                            Lairs45.TowerPartKind45.Spawner, Math.Max(0, m.Floor),
                            m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1], m.Rot[0]));
                        break;
                    case "chest":
                        tower.Parts.Add(new Lairs45.TowerPart45(m.Data ?? "",
                            Lairs45.TowerPartKind45.Chest, Math.Max(0, m.Floor),
                            m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1], m.Rot[0]));
                        break;
                    case "altar":
                        Lairs45.TowerPart45 altar = new Lairs45.TowerPart45(m.Data ?? "",
                            Lairs45.TowerPartKind45.Altar, Math.Max(0, m.Floor),
                            m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1], m.Rot[0]);
                        tower.Parts.Add(altar); tower.Altar = altar; break;
                    case "sealed-door":
                        Lairs45.TowerPart45 door = new Lairs45.TowerPart45(m.Data ?? "",
                            Lairs45.TowerPartKind45.Door, Math.Max(0, m.Floor),
                            m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1], m.Rot[0]);
                        tower.Parts.Add(door); tower.Door = door; break;
                    case "gateway":
                        Lairs45.TowerGate45 g = new Lairs45.TowerGate45(m.Pos[0], m.Pos[1], m.Pos[2], m.Rot[1]);
                        if (m.Data == "in") tower.Gateway = g; else tower.Exit = g;
                        break;
                }
            }
            return tower;
        }

        /// <summary>The offset of guard spot i of total (\u00a7 5.2).</summary>
        public static void GuardSpot(LayoutFile47 l, int i, int total, float fallbackRing,
            out float dx, out float dy, out float dz)
        {
            List<LayoutMarker47> spawns = Markers(l, "spawn");
            // A zero or negative total acts as one.
            total = Math.Max(1, total);
            // Markers are used only when there are at least total of them. With 3 spawns and a
            // total of 5, all five go on the ring.
            if (spawns.Count >= total && i >= 0 && i < spawns.Count)
            {
                LayoutMarker47 m = spawns[i];
                dx = m.Pos[0]; dy = m.Pos[1]; dz = m.Pos[2];
                return;
            }
            // A layout without enough spawn markers still spawns something: an even ring around where it
            // stands.
            float ring = fallbackRing;
            if (spawns.Count > 0)
            {
                // The ring radius is the spawns' mean horizontal distance and the height their
                // mean y. Spawns at (3,0,4) and (0,2,5) give radius 5 and height 1.
                double r = 0.0, ay = 0.0;
                foreach (LayoutMarker47 m in spawns)
                {
                    r += Math.Sqrt((double)m.Pos[0] * m.Pos[0] + (double)m.Pos[2] * m.Pos[2]);
                    ay += m.Pos[1];
                }
                ring = (float)(r / spawns.Count);
                dy = (float)(ay / spawns.Count);
            }
            else dy = 0f;
            // i wraps into 0..total-1, negatives too. With 4 guards, i=1 is a quarter turn and
            // i=-1 lands where 3 does.
            double a = 2.0 * Math.PI * (((i % total) + total) % total) / total;
            dx = (float)(Math.Cos(a) * ring);
            dz = (float)(Math.Sin(a) * ring);
        }

        public static int SpotOf(string part)
        {
            if (part == null || !part.StartsWith(SpotPart, StringComparison.Ordinal)) return -1;
            int n;
            // "spot:3" gives 3. A missing prefix, a non-number or a negative gives -1.
            // NumberStyles.Integer also accepts surrounding spaces and a plus sign.
            return int.TryParse(part.Substring(SpotPart.Length), NumberStyles.Integer,
                               CultureInfo.InvariantCulture, out n) && n >= 0 ? n : -1;
        }

        /// <summary>
        /// This is the inverse of SpotOf for n from 0 up.
        /// </summary>
        public static string SpotPartOf(int n) { return SpotPart + n.ToString(CultureInfo.InvariantCulture); }
    }
}
