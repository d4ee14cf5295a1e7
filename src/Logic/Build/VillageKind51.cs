namespace ZaltaVel.Logic.Build
{
    /// <summary>What a planned village is; None, the zero value, is no village kind at all.</summary>
    public enum VillageKind51 { None, VsVillage, Outpost, Steading, Camp, Hamlet, SwampSettlement, MountainSettlement, MistlandsSettlement, VvTown, MarketTown }

    /// <summary>The biome a village is planned for.</summary>
    public enum VillageBiome51 { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth }

    /// <summary>A village's size category; None is no village plan at all.</summary>
    public enum VillageSize51 { None, Hamlet, Small, Medium, Large }

    /// <summary>How a village's streets run; Auto lets the planner choose.</summary>
    public enum StreetStyle51 { Auto, Street, Cross, Grid, Ring, Star, Spiral, Zigzag }
}
