/*
 * Describes a generated tower: the kinds of part it uses, each placed part, its gates, its tunable
 * settings and the resulting layout. TowerSettings45 values are brought into range by Clamped.
 * TowerLayout45 holds the parts list with the settings, Top height and Half array that its queries
 * read. FloorY and MaxHalf need Top, Settings.Floors and Half to be set before they are called.
 */
using System;
using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>
    /// Values run 0–14 in declaration order, so inserting a member shifts every later value.
    /// </summary>
    public enum TowerPartKind45
    {
        Decor = 0,
        Floor,
        Wall,
        Stairs,
        StairWall,
        Top,
        Rail,
        Columns,
        Altar,
        Door,
        Chest,
        Light,
        Guard,
        Structure,
        Spawner,
    }

    /// <summary>
    /// One placed prefab. The constructor always leaves Part null, so a caller that needs it must
    /// assign it afterwards; both rotations default to zero degrees.
    /// </summary>
    public struct TowerPart45
    {
        public string Prefab;
        public TowerPartKind45 Kind;
        public int Floor;
        public float X, Y, Z;
        public float RotY, RotX;
        public string Part;

        public TowerPart45(string prefab, TowerPartKind45 kind, int floor,
            float x, float y, float z, float rotY = 0f, float rotX = 0f)
        {
            Prefab = prefab;
            Kind = kind;
            Floor = floor;
            X = x;
            Y = y;
            Z = z;
            RotY = rotY;
            RotX = rotX;
            Part = null;
        }
    }

    public struct TowerGate45
    {
        public float X, Y, Z, RotY;

        public TowerGate45(float x, float y, float z, float rotY)
        {
            X = x;
            Y = y;
            Z = z;
            RotY = rotY;
        }

        /// <summary>
        /// Gives a point one unit ahead of the gate along its yaw and one unit below it. Yaw is in
        /// degrees and forward is (sin, cos) in X/Z, so RotY 90 gives X+1 with Z unchanged.
        /// </summary>
        public void Arrival(out float x, out float y, out float z)
        {
            double r = RotY * Math.PI / 180.0;
            x = X + (float)Math.Sin(r);
            y = Y - 1.0f;
            z = Z + (float)Math.Cos(r);
        }
    }

    public struct TowerSettings45
    {
        public int Floors;
        public int DarkFloors;
        public int GuardsPerFloor;
        public int ChestEveryFloors;
        public float InteriorHeight;
        public float MinAmbient;

        public static TowerSettings45 Default
        {
            get
            {
                return new TowerSettings45
                {
                    Floors = 7,
                    DarkFloors = 2,
                    GuardsPerFloor = 3,
                    ChestEveryFloors = 2,
                    InteriorHeight = 6000f,
                    MinAmbient = 0f,
                };
            }
        }

        /// <summary>
        /// Returns a copy with every field forced into range, leaving this struct untouched. A NaN
        /// InteriorHeight falls back to 6000 and a NaN MinAmbient falls back to 0.
        /// </summary>
        public TowerSettings45 Clamped()
        {
            var r = this;
            r.Floors = Math.Max(4, Math.Min(12, r.Floors));
            // Runs after Floors is clamped, so DarkFloors stays below it: Floors 4 with DarkFloors
            // 9 yields 3.
            r.DarkFloors = Math.Max(1, Math.Min(r.Floors - 1, r.DarkFloors));
            r.GuardsPerFloor = Math.Max(0, Math.Min(4, r.GuardsPerFloor));
            r.ChestEveryFloors = Math.Max(0, Math.Min(12, r.ChestEveryFloors));
            r.InteriorHeight = Math.Max(3500f, Math.Min(9000f,
                float.IsNaN(r.InteriorHeight) ? 6000f : r.InteriorHeight));
            r.MinAmbient = Math.Max(0f, Math.Min(1f,
                float.IsNaN(r.MinAmbient) ? 0f : r.MinAmbient));
            return r;
        }
    }

    public sealed class TowerLayout45
    {
        public readonly List<TowerPart45> Parts = new List<TowerPart45>();
        public TowerSettings45 Settings;
        public float Top;
        public float[] Half;
        public TowerGate45 Gateway, Exit;
        public int ChamberSide;
        public TowerPart45 Altar;
        public TowerPart45 Door;
        public BuildResult Built;

        /// <summary>
        /// Scans every part and returns 0 when none has this kind.
        /// </summary>
        public int Count(TowerPartKind45 kind)
        {
            int n = 0;
            foreach (TowerPart45 p in Parts)
                if (p.Kind == kind) n++;
            return n;
        }

        /// <summary>
        /// Counts every part except those of kind Decor or Light.
        /// </summary>
        public int NetworkParts
        {
            get
            {
                int n = 0;
                foreach (TowerPart45 p in Parts)
                    if (p.Kind != TowerPartKind45.Decor && p.Kind != TowerPartKind45.Light) n++;
                return n;
            }
        }

        /// <summary>
        /// Each floor sits 10 units below the one before it, starting at Top. The last floor drops
        /// a further 2 when there is more than one floor: with Top 100 and 7 floors, floor 3 is at
        /// 70 and floor 6 is at 38.
        /// </summary>
        public float FloorY(int floor)
        {
            return Top - floor * 10f - (Settings.Floors > 1 && floor >= Settings.Floors - 1 ? 2f : 0f);
        }

        /// <summary>
        /// Starts from 0, so an empty Half gives 0 and negative entries never win.
        /// </summary>
        public float MaxHalf
        {
            get
            {
                float m = 0f;
                foreach (float h in Half) m = Math.Max(m, h);
                return m;
            }
        }
    }
}
