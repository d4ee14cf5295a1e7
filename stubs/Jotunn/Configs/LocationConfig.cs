// Stand-in for Jotunn's location config: where the world generator may place a custom location
// (biomes, count, distances, altitudes, terrain, group ...), copied onto its ZoneSystem.ZoneLocation.
namespace Jotunn.Configs
{
    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public float ExteriorRadius { get; set; }
        public bool ClearArea { get; set; }
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MinTerrainDelta { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinDistance { get; set; }
        public float MaxDistance { get; set; }
        public bool SnapToWater { get; set; }
        public bool RandomRotation { get; set; } = true;
        public string Group { get; set; } = "";
        public float MinDistanceFromSimilar { get; set; }

        internal void Apply(ZoneSystem.ZoneLocation zone)
        {
            zone.m_biome = Biome;
            zone.m_quantity = Quantity;
            zone.m_prioritized = Priotized;
            zone.m_exteriorRadius = ExteriorRadius;
            zone.m_clearArea = ClearArea;
            zone.m_minAltitude = MinAltitude;
            zone.m_maxAltitude = MaxAltitude;
            zone.m_minTerrainDelta = MinTerrainDelta;
            zone.m_maxTerrainDelta = MaxTerrainDelta;
            zone.m_minDistance = MinDistance;
            zone.m_maxDistance = MaxDistance;
            zone.m_snapToWater = SnapToWater;
            zone.m_randomRotation = RandomRotation;
            zone.m_group = Group;
            zone.m_minDistanceFromSimilar = MinDistanceFromSimilar;
        }
    }
}
