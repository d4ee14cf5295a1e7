using System;

namespace ZaltaVel.Logic
{
    public sealed class VanillaPlace50
    {
        public SpacingRole50 Role;
        public string Name = "";
        public string Label = "", Why = "";
        public VanillaPlace50(string name, SpacingRole50 role, string label, string why) { Name = name; Role = role; Label = label; Why = why; }
    }

    public struct SpacingSpot50
    {
        public float X, Z;
        public SpacingRole50 Role;
        public string Name;
        /// <summary>
        /// A null name is stored as "".
        /// </summary>
        public SpacingSpot50(float x, float z, SpacingRole50 role, string name) { X = x; Z = z; Role = role; Name = name ?? ""; }
    }

    /// <summary>
    /// How far apart each kind of vanilla site and each lair is kept, in metres.
    /// </summary>
    public sealed class LairSpacingSettings50
    {
        public float FromDungeons = 2000f;
        public float FromForts = 2000f;
        public float FromBossAltars = 2000f;
        public float FromZenmenia = 2000f;

        public float Limit(SpacingRole50 role)
        {
            switch (role)
            {
                case SpacingRole50.VanillaDungeon: return Clamp(FromDungeons);
                case SpacingRole50.VanillaFort: return Clamp(FromForts);
                case SpacingRole50.VanillaBossAltar: return Clamp(FromBossAltars);
                // Lairs, Zenmenia and sky islands all share the FromZenmenia distance.
                case SpacingRole50.Lair:
                case SpacingRole50.Zenmenia:
                case SpacingRole50.SkyIsland: return Clamp(FromZenmenia);
                // Any other role gets no spacing.
                default: return 0f;
            }
        }

        /// <summary>
        /// NaN or negative values turn spacing off. Anything above 5000 m, infinity included, is
        /// cut to 5000.
        /// </summary>
        static float Clamp(float v) { return float.IsNaN(v) || v < 0f ? 0f : Math.Min(v, 5000f); }

        /// <summary>The largest distance the pass might need. Detection only reaches this far out.</summary>
        public float Largest
        {
            get
            {
                // Zenmenia stands in for lairs and sky islands too, since they share one limit.
                // The result is never above 5000.
                return Math.Max(Math.Max(Limit(SpacingRole50.VanillaDungeon), Limit(SpacingRole50.VanillaFort)),
                    Math.Max(Limit(SpacingRole50.VanillaBossAltar), Limit(SpacingRole50.Zenmenia)));
            }
        }
    }
}
