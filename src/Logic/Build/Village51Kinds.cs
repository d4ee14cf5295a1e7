using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>What a planned village is.</summary>
    public enum VillageKind51 { VsVillage, Outpost, Steading, Camp, Hamlet, SwampSettlement, MountainSettlement, MistlandsSettlement, VvTown, MarketTown }

    /// <summary>The biome a village is planned for.</summary>
    public enum VillageBiome51 { Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth }

    /// <summary>A village's size category; None is no village plan at all.</summary>
    public enum VillageSize51 { None, Hamlet, Small, Medium, Large }

    /// <summary>How a village's streets run; Auto lets the planner choose.</summary>
    public enum StreetStyle51 { Auto, Street, Cross, Grid, Ring, Star, Spiral, Zigzag }

    /// <summary>The house designs a village plan may use.</summary>
    public interface IHouseDesignSource51
    {
        IList<HouseDesign51> Designs();
    }

    /// <summary>House designs and each one's blueprint by name.</summary>
    public interface IBlueprintSource51R : IHouseDesignSource51
    {
        BlueprintFile47 Load(string name);
    }

    /// <summary>The installed whole buildings, by key.</summary>
    public interface IWholeBuildings81
    {
        IEnumerable<BuildingInfo81> All();
        BuildingInfo81 Get(string key);
        BlueprintFile47 Load(string key);
        int Count { get; }
    }

    /// <summary>A bed, station or door of a realised house: its prefab, where it stands and its yaw.</summary>
    public struct HouseSpot51R
    {
        public string Prefab;
        public float X, Y, Z, Yaw;
    }
}
