using System;

namespace ZaltaVel.Logic.HomeTowns60
{
    /// <summary>
    /// One Blóðætt town for placing: the catalogue name tags, its style, its rule, its fallback band, and the ground rule
    /// (altitude and terrain rise) the candidate ground has to pass.
    /// </summary>
    public sealed class HomeTownDef60
    {
        public int Index;
        public string Town = "";          // catalogue name
        public string Clan = "";
        public string Race = "";
        public string Location = "";
        public string Layout = "";
        public string Biome = "";         // catalogue biome, e.g. "BlackForest"
        public string BiomeArea = "Everything"; // catalogue preferred area, e.g. "Everything"
        public ZaltaVel.Logic.Build.VillageBiome51 Style;
        public HomeTownRule60 Rule;       // the rule the town's centre ground must pass
        public float DefaultMinDistance;  // fallback band, used when no rule applies or no spot passes the rule
        public float DefaultMaxDistance;
        public float MinAltitude;         // centre ground must stand at least this high
        public float MaxAltitude;         // ... and at most this high
        public float MaxTerrainDelta;     // the most the centre ground may rise
        public int Seed;                  // spot-search shuffle seed
        public float RuleRadius;          // the rule scan radius
    }

    /// <summary>
    /// This is the placement result for one HomeTownDef60. The position fields are set by the
    /// placing code.
    /// </summary>
    public sealed class HomeTownRow60
    {
        public HomeTownDef60 Def;
        public bool Placed;
        public float X, Z;                // centre ground (x, z) in metres from world centre
        public float SpawnX, SpawnY, SpawnZ; // the town's spawn point
        public float MinDistance;         // the band the town was placed in, from the rule or the fallback
        public float MaxDistance;
        public string Biome = "";         // the placed ground's biome
        public string State = "";         // placement summary

        /// <summary>The distance of the town centre from world centre, in metres.</summary>
        public float CentreDistance { get { return (float)Math.Sqrt(X * X + Z * Z); } }

        /// <summary>Whether the centre's distance from world centre is inside the town's own band.</summary>
        public bool InBand { get { return Placed && HomeTowns60.InBand(X, Z, MinDistance, MaxDistance); } }
    }
}
