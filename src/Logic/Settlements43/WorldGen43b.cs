using System;

namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>Pure data of a world-biome settlement site: where it goes and the
    /// placement gates that apply to it.</summary>
    public sealed class BiomeSite43b
    {
        public string Location = "";
        public string Biome = "";
        public string Key = "";
        public int DefaultCount;
        public float DefaultMinDistance;
        public float DefaultSpacing;
        public float MinAltitude;
        public float MaxAltitude;
        public float MaxTerrainDelta;
        public float ExteriorRadius;
        public bool Prioritized;
        /// <summary>
        /// Defaults to true, and none of the Sites entries override it.
        /// </summary>
        public bool ClearArea = true;
        /// <summary>
        /// Same literal as WorldGen43b.Group but written separately, so keep the two equal.
        /// </summary>
        public string Group = "vs_settlements";
    }

    /// <summary>One planned guard spot: its position and the kind of target it guards.</summary>
    public struct GuardSpot43b
    {
        public float X;
        public float Z;
        public GuardTarget43b Kind;

        public GuardSpot43b(float x, float z, GuardTarget43b kind)
        {
            X = x;
            Z = z;
            Kind = kind;
        }
    }

    /// <summary>
    /// Slice 43: the pure part of world generation for the biome settlements - the site
    /// data, the guarded places, guard targets and the placement order.
    /// </summary>
    public static class WorldGen43b
    {
        /// <summary>
        /// Radius for RefuseSpot. It is compared squared, so 300 becomes 90000.
        /// </summary>
        public const float DefaultGuardDistance = 300f;

        /// <summary>Config section for the world-biome settlements.</summary>
        public const string Section = "SettlementBiomes";

        /// <summary>Location group the biome sites share.</summary>
        public const string Group = "vs_settlements";

        /// <summary>The three world-biome settlements (Swamp, Mountain, Mistlands) with their
        /// defaults.</summary>
        public static readonly BiomeSite43b[] Sites =
        {
            new BiomeSite43b
            {
                // Location must match a GuardedPlaces entry exactly for this site to be placed
                // last and guarded.
                Location = "VG_SwampSettlement",
                Biome = "Swamp",
                Key = "Swamp",
                DefaultCount = 10,
                DefaultMinDistance = 2000f,
                DefaultSpacing = 800f,
                MinAltitude = -1f,
                MaxAltitude = 2f,
                MaxTerrainDelta = 2f,
                ExteriorRadius = 18f,
            },
            new BiomeSite43b
            {
                Location = "VG_MountainSettlement",
                Biome = "Mountain",
                Key = "Mountain",
                DefaultCount = 20,
                DefaultMinDistance = 1500f,
                DefaultSpacing = 900f,
                MinAltitude = 30f,
                MaxAltitude = 1000f,
                MaxTerrainDelta = 5f,
                ExteriorRadius = 20f,
            },
            new BiomeSite43b
            {
                Location = "VG_MistlandsSettlement",
                Biome = "Mistlands",
                Key = "Mistlands",
                DefaultCount = 25,
                DefaultMinDistance = 6000f,
                DefaultSpacing = 900f,
                MinAltitude = 5f,
                MaxAltitude = 1000f,
                MaxTerrainDelta = 6f,
                ExteriorRadius = 22f,
            },
        };

        /// <summary>
        /// Exact ordinal match on Location. Returns null for unknown or null names, so callers must
        /// check.
        /// </summary>
        public static BiomeSite43b SiteOf(string location)
        {
            foreach (BiomeSite43b site in Sites)
            {
                if (site.Location == location)
                {
                    return site;
                }
            }

            return null;
        }

        /// <summary>The guarded places: the capital places plus the three world-biome
        /// settlements. Only exact names match.</summary>
        public static readonly string[] GuardedPlaces =
        {
            "VS_MeadowsVillage", "VS_ForestOutpost", "VS_PlainsSteading", "VS_ClanlessCamp",
            "VG_SwampSettlement", "VG_MountainSettlement", "VG_MistlandsSettlement",
        };

        /// <summary>Boss location names; a <c>VG_</c> location named after one of these is a
        /// boss or lair place.</summary>
        public static readonly string[] VgBossLairBases =
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance1", "FaderLocation", "Hildir_crypt", "Hildir_cave",
        };

        public static bool IsGuardedPlace(string location)
        {
            // Exact, case-sensitive lookup. Null is never a guarded place.
            return location != null && Array.IndexOf(GuardedPlaces, location) >= 0;
        }

        /// <summary>What kind of guard target a location is: a village site, a home town, a
        /// boss or lair place, or none.</summary>
        public static GuardTarget43b TargetOf(string location)
        {
            if (string.IsNullOrEmpty(location))
            {
                return GuardTarget43b.None;
            }

            // Checks run in this order and the first match wins, so a VG_VillageSite name is never
            // classed as a home town or boss place.
            if (location.StartsWith("VG_VillageSite", StringComparison.Ordinal))
            {
                return GuardTarget43b.VvTown;
            }

            if (ZaltaVel.Logic.HomeTowns60.HomeTowns60.IsHomeTown(location))
            {
                return GuardTarget43b.HomeTown;
            }

            if (VillageSites41.IsBossOrLair(location))
            {
                return GuardTarget43b.BossOrLair;
            }

            // Strips the "VG_" prefix and matches the rest exactly. "VG_Bonemass" is a boss place;
            // "VG_BonemassX" is not.
            if (location.StartsWith("VG_", StringComparison.Ordinal) && Array.IndexOf(VgBossLairBases, location.Substring(3)) >= 0)
            {
                return GuardTarget43b.BossOrLair;
            }

            return GuardTarget43b.None;
        }

        /// <summary>True when <paramref name="placing"/> is a guarded place and a planned
        /// spot of any kind other than None lies within <paramref name="guardDistance"/>.
        /// Pure.</summary>
        public static bool RefuseSpot(string placing, float x, float z,
            System.Collections.Generic.IList<GuardSpot43b> spots, float guardDistance)
        {
            // !(guardDistance > 0f) also rejects NaN. An unguarded place, a null list or no radius
            // never refuses.
            if (!IsGuardedPlace(placing) || spots == null || !(guardDistance > 0f))
            {
                return false;
            }

            // Squared distances avoid a square root. The test is strict, so a spot exactly at the
            // radius does not refuse.
            float band2 = guardDistance * guardDistance;
            for (int i = 0; i < spots.Count; i++)
            {
                GuardSpot43b spot = spots[i];
                // Spots of kind None never block placement.
                if (spot.Kind == GuardTarget43b.None)
                {
                    continue;
                }

                float dx = spot.X - x;
                float dz = spot.Z - z;
                if (dx * dx + dz * dz < band2)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The placement order: non-guarded places first, guarded places last, each group
        /// in its original order.
        /// </summary>
        public static int[] PlaceOrder(System.Collections.Generic.IList<string> names)
        {
            // Every index appears exactly once. ["VS_MeadowsVillage", "A", "B"] gives [1, 2, 0].
            System.Collections.Generic.List<int> order = new System.Collections.Generic.List<int>(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                if (!IsGuardedPlace(names[i]))
                {
                    order.Add(i);
                }
            }

            for (int i = 0; i < names.Count; i++)
            {
                if (IsGuardedPlace(names[i]))
                {
                    order.Add(i);
                }
            }

            return order.ToArray();
        }

        /// <summary>True when <paramref name="order"/> is the identity 0..N-1.</summary>
        public static bool InOrder(int[] order)
        {
            // True for an empty array. Also true for PlaceOrder output whenever no guarded place
            // comes before a non-guarded one.
            for (int i = 0; i < order.Length; i++)
            {
                if (order[i] != i)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
