using System.Collections.Generic;
using System.Linq;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // The installed whole buildings as a blueprint source: their designs, and each one's plan by key.
    public sealed class WholeBuildingSource81 : IBlueprintSource51R
    {
        public readonly IWholeBuildings81 Library;

        public WholeBuildingSource81(IWholeBuildings81 library)
        {
            Library = library;
        }

        public IList<HouseDesign51> Designs()
        {
            // With no library this is empty. Designs follow the library's key order.
            return (Library?.All() ?? Enumerable.Empty<BuildingInfo81>()).Select(i => i.Design).ToList();
        }

        public BlueprintFile47 Load(string name)
        {
            // The name is used as the library key.
            return Library?.Load(name);
        }

        /// <summary>
        /// A shared source that starts with no buildings.
        /// </summary>
        public static readonly WholeBuildingSource81 None = new WholeBuildingSource81(new WholeBuildingList81());
    }
}
