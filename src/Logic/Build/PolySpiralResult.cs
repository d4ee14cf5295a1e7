using System.Collections.Generic;
using ZaltaVel.Logic.Lairs45;
using ZaltaVel.Logic.Layouts47;

namespace ZaltaVel.Logic.Build
{
    /// A spiral stair with landings: its plan, the markers at its base and top, the prefabs its
    /// flights and landings are built from, and the pieces placed.
    public sealed class PolySpiralResult
    {
        public StairPlan48 Plan;
        public LayoutMarker47 Base;
        public LayoutMarker47 Top;
        /// <summary>
        /// Empty rather than null until set, so the names can be read or compared without a null
        /// check.
        /// </summary>
        public string StairPrefab = "";
        public string LandingPrefab = "";
        public readonly List<PlacedPiece> Pieces = new List<PlacedPiece>();
    }
}
