/*
 * Describes lair ground as vertical cylinders, each tagged with an owner, and answers whether a
 * point lies in any of them. Callers register provider delegates with AddProtection; the static
 * Providers list is shared by every caller until ClearProtection empties it. IsProtected calls
 * each provider in the order it was added and walks the volumes it returns. The first volume that
 * contains the point decides the result and supplies the owner.
 */
using System;
using System.Collections.Generic;

namespace ZaltaVel.Logic.Lairs45
{
    /// <summary>One shaft of lair ground: a cylinder of terrain over a band of height.</summary>
    public struct Volume45
    {
        public float X;
        public float Z;
        public float Radius;
        public float MinY;
        public float MaxY;
        public string Owner;

        public Volume45(float x, float z, float radius, float minY, float maxY, string owner)
        {
            X = x;
            Z = z;
            Radius = radius;
            MinY = minY;
            MaxY = maxY;
            // A null owner becomes "", but a default(Volume45) skips this constructor and keeps a
            // null Owner.
            Owner = owner ?? "";
        }

        public bool Contains(float x, float y, float z)
        {
            float dx = x - X, dz = z - Z;
            // Both height bounds are inclusive, and the horizontal test compares squared distances
            // so no square root is needed. For a centre at (0,0) with radius 5, the point (3, y,
            // 4) gives 9 + 16 = 25 <= 25, so a point on the rim counts as inside.
            return y >= MinY && y <= MaxY && dx * dx + dz * dz <= Radius * Radius;
        }
    }

    /// <summary>Where an elder's lair is, and whether a point around it is protected. No Unity here.</summary>
    public static class Lairs45
    {
        // The first three elders' lairs.
        public const string EnochLair = "VG_Lair_Enoch";
        public const string IradLair = "VG_Lair_Irad";
        public const string ZillahLair = "VG_Lair_Zillah";
        public const string SealedDoor = "VG_LairDoor45";
        public const float DefaultGuardDistance = 300f;

        // Blood-stair endpoints.
        public static float EnochStairBaseX = 0, EnochStairBaseY = 0, EnochStairBaseZ = 0;
        public static float EnochStairTopX = 0, EnochStairTopY = 200f, EnochStairTopZ = 0;

        /// <summary>Which biome each lair sits in.</summary>
        public static string BiomeOf(string elderId)
        {
            // Matching is exact and case-sensitive, so "enoch" or a null id falls through to "".
            switch (elderId)
            {
                case "Enoch": return "AshLands";
                case "Irad": return "DeepNorth";
                case "Zillah": return "DeepNorth";
                default: return "";
            }
        }

        /// <summary>
        /// Static and shared, so providers added by one caller stay in effect for every later
        /// IsProtected call until ClearProtection.
        /// </summary>
        static readonly List<Func<IEnumerable<Volume45>>> Providers = new List<Func<IEnumerable<Volume45>>>();

        public static void AddProtection(Func<IEnumerable<Volume45>> provider)
        {
            // Null is ignored. Contains uses delegate equality, so adding the same method on the
            // same target twice keeps a single entry.
            if (provider != null && !Providers.Contains(provider)) Providers.Add(provider);
        }

        public static void ClearProtection()
        {
            Providers.Clear();
        }

        /// <summary>True if the point is inside any provider's volume, with the owner.</summary>
        public static bool IsProtected(float x, float y, float z, out string owner)
        {
            owner = "";
            foreach (var p in Providers)
            {
                IEnumerable<Volume45> vs;
                try
                {
                    // The provider is called again on every query, so the volumes it returns may
                    // change between calls. A provider that throws is skipped and the remaining
                    // providers are still asked.
                    vs = p();
                }
                catch
                {
                    continue;
                }
                if (vs == null)
                    continue;
                foreach (var v in vs)
                {
                    if (v.Contains(x, y, z))
                    {
                        owner = v.Owner;
                        return true;
                    }
                }
            }
            // On a miss, owner stays "" rather than null.
            return false;
        }
    }
}
