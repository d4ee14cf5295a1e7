using System.Collections.Generic;
using System.Linq;

namespace ZaltaVel.Logic.Build
{
    /// A raised deck: the poles it stands on, its floor, the fence around it and the ladder up to it.
    public sealed class ArcherDeck54_3
    {
        public PieceVec From;
        public PieceVec Dir;
        public PieceVec Inward;
        public float At;
        public FloorResult Deck;
        public readonly List<PlacedPiece> Poles = new List<PlacedPiece>();
        public StairResult Ladder;
        public readonly List<PlacedPiece> Fence = new List<PlacedPiece>();
        public readonly List<PieceVec> Posts = new List<PieceVec>();
        public float Facing;
        public KitRect Footprint;

        /// <summary>
        /// Deck and Ladder must be set before this is read. The order is poles, deck, fence, then
        /// ladder.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PlacedPiece> Pieces { get { return Poles.Concat(Deck.Pieces).Concat(Fence).Concat(Ladder.Pieces); } }
    }
}
