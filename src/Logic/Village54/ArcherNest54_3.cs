using System.Collections.Generic;
using ZaltaVel.Logic.Build;

namespace ZaltaVel.Logic.Village54
{
    /// <summary>One archer post: the platform it stands on, its position and its facing.</summary>
    public sealed class ArcherPost54_3
    {
        /// <summary>
        /// Platform number. LastPiece and DeckTiles in ArcherSite54_3 are keyed by this same
        /// number.
        /// </summary>
        public int Platform;
        public float X;
        public float Y;
        public float Z;
        public float Yaw;
    }

    /// <summary>An archer site: its area, its posts, the last piece per platform
    /// and the deck tiles per platform.</summary>
    public sealed class ArcherSite54_3
    {
        public KitRect Area;
        /// <summary>
        /// Area carries meaning only while this is true.
        /// </summary>
        public bool HasArea;
        public readonly List<ArcherPost54_3> Posts = new List<ArcherPost54_3>();
        public readonly Dictionary<int, int> LastPiece = new Dictionary<int, int>();
        public readonly Dictionary<int, List<PieceVec>> DeckTiles = new Dictionary<int, List<PieceVec>>();
    }
}
