namespace ZaltaVel.Logic.Settlements43 {
    /// <summary>
    /// A remote place: its position, kind, state and how many beds, living and incoming people it has.
    /// </summary>
    public sealed class RefugePlace53 {
        public long Id;
        public float X;
        public float Z;
        public PlaceKind43 Kind;
        public PlaceState43 State;
        public int Beds;
        public int Living;
        public int Incoming;
        /// <summary>True for a place in the Ashlands.</summary>
        public bool Ashlands;
        /// <summary>
        /// Defaults to true, so a place made without setting this counts as built.
        /// </summary>
        public bool Built = true;
    }
}
