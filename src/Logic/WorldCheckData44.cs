/*
 * Plain data for a world check: one KindRule44 per kind with its distances, flags and marker look,
 * WorldPlace44 for each found place, and Problem44 for a pair of places that breaks a rule against
 * a limit. WorldCheckSettings44 holds the rule set together with the guard and town-to-boss
 * distances.
 */
namespace ZaltaVel.Logic
{
    // One kind of world place and the distances it must keep.
    public sealed class KindRule44
    {
        public WorldKind44 Kind;
        public float MinCentre;
        public float Spacing;
        public bool Guarded;
        public bool GuardTarget;
        public bool IsTown;
        public bool IsBossOrLair;
        public WaterRule44 Water;
        public MarkerShape44 Shape;
        public uint Colour;
        public string Id = "";
        public string Label = "";
        public string Group = "";
        public int Configured = -1;
        public string ConfigText = "";
    }

    public sealed class WorldPlace44
    {
        public WorldKind44 Kind;
        public float X;
        public float Z;
        public float CentreDistance;
        public WorldPlace44 Nearest;
        public string Location = "";
        public string Name = "";
        public string Biome = "";
        /// <summary>
        /// Starts as NaN rather than 0, so an unset altitude stays distinct from one at water
        /// level.
        /// </summary>
        public float Altitude = float.NaN;
        public string State = "";
        public string Stone = "";
        public string Clan = "";
        public string Reason = "";
        /// <summary>
        /// Starts as NaN, so a place with no nearest neighbour measured differs from one at zero
        /// distance.
        /// </summary>
        public float NearestDistance = float.NaN;
    }

    public sealed class Problem44
    {
        public WorldPlace44 A;
        public WorldPlace44 B;
        public WorldKind44 Kind;
        public float Distance;
        public float Limit;
        public string Rule = "";
        public string Text = "";
    }

    public sealed class WorldCheckSettings44
    {
        /// <summary>
        /// Filled from WorldCheck44.DefaultRules() each time a settings object is constructed.
        /// </summary>
        public KindRule44[] Rules = WorldCheck44.DefaultRules();
        public float GuardDistance = 300f;
        public float TownBossMin = 300f;

        /// <summary>
        /// Linear scan in array order, where the first rule with the kind wins and a kind with no
        /// rule gives null.
        /// </summary>
        public KindRule44 Rule(WorldKind44 k)
        {
            foreach (var rule in Rules)
                if (rule.Kind == k) return rule;
            return null;
        }
    }
}
