/*
 * Declares the lookup of installed whole buildings by key: listing them, fetching one's info,
 * counting them and loading a building's blueprint file.
 */
using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>The installed whole buildings, by key.</summary>
    public interface IWholeBuildings81
    {
        IEnumerable<BuildingInfo81> All();
        BuildingInfo81 Get(string key);
        BlueprintFile47 Load(string key);
        int Count { get; }
    }
}
