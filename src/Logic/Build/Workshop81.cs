using System.Globalization;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    // The kinds of work spot.
    public static class WorkKinds53_3
    {
        public const string Lumber = "lumber";
        public const string Hunt = "hunt";
        public const string Fish = "fish";
        public const string Mine = "mine";
        /// <summary>
        /// Lists the kinds in a fixed order: lumber, hunt, fish, mine.
        /// </summary>
        public static readonly string[] All = { Lumber, Hunt, Fish, Mine };
    }

    // A standing thing in the world: its prefab and position.
    public struct WorldThing53_3
    {
        public WorldThing53_3(string prefab, float x, float z) { Prefab = prefab; X = x; Z = z; }
        public string Prefab;
        public float X, Z;
    }

    // A work spot: its kind, position, yaw in degrees, source and whether it was found.
    public sealed class WorkSpot53_3
    {
        public string Kind = "";
        public float X, Z, Yaw;
        public string Source = "old";
        public bool Found;
        public override string ToString()
        {
            // The invariant culture keeps a point as the decimal mark, as in
            // "fish=12.5,-3,90,old". A spot that was not found always prints "old", whatever its
            // Source says.
            return Kind + "=" + X.ToString("0.##", CultureInfo.InvariantCulture) + "," + Z.ToString("0.##", CultureInfo.InvariantCulture)
                + "," + Yaw.ToString("0.#", CultureInfo.InvariantCulture) + "," + (Found ? Source : "old");
        }
    }
}
