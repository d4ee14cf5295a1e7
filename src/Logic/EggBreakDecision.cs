namespace ZaltaVel.Logic {
    /// <summary>
    /// Approved is zero, so an unset decision reads as Approved.
    /// </summary>
    public enum EggBreakDecision {
        Approved,
        Gone, // the egg is no longer recorded
        AlreadyBroken,
    }
}
