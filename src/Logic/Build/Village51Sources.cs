using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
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

    /// <summary>A bed, station or door of a realised house: its prefab, where it stands and its yaw.</summary>
    public struct HouseSpot51R
    {
        public string Prefab;
        public float X, Y, Z, Yaw;
    }
}
