using System;

namespace ZaltaVel.Logic.Build
{
    // P-VAMP-94: the player's record of a design's approval. The answer is kept
    // as a string; "yes" means approved.
    public sealed class Approval94
    {
        public string Design = "";
        public string Answer = "";
        public string Date = "";
        public string Note = "";
        /// <summary>
        /// The match is ordinal and case-sensitive, so "Yes" or "YES" is not approved.
        /// </summary>
        public bool Yes { get { return string.Equals(Answer, "yes", StringComparison.Ordinal); } }
    }
}
