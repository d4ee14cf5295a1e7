using System.Collections.Generic;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// <summary>P-VAMP-86: a roof over a house, with its placed pieces sorted by role.</summary>
    public sealed class RoofResult
    {
        public RoofKind Kind;
        public int Pitch;
        /// <summary>The bay the roof covers.</summary>
        public KitRect Walls;
        public float WallTop;
        public float RidgeY;
        public char RidgeAxis;
        /// <summary>Pitched span rise per metre of run; 0 flat / before a build.</summary>
        public float Rise;
        /// <summary>
        /// A 6 m wide bay has a Run of 3.
        /// </summary>
        public float Run;        // half-span
        public string Block = ""; // the kit's name, for the messages
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
        /// <summary>
        /// Pieces holds every placed piece; the four lists sort the same pieces by role.
        /// </summary>
        public readonly List<PlacedPiece> Slopes = new List<PlacedPiece>(), Ridges = new List<PlacedPiece>(), Gables = new List<PlacedPiece>(), Corners = new List<PlacedPiece>();
    }
}
