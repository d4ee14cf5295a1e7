namespace ZaltaVel.Logic.Catalogue92
{
    /// <summary>A building's footprint in its own frame: the bounds, or Empty when it has no pieces.</summary>
    public struct Box92
    {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
        public bool Empty;
    }

    /// <summary>The answer to a request to place a catalogue building.</summary>
    public enum PlaceVerdict92 { Place, PlaceAnyway, NotAdmin, NoPlanBuild, Unknown, TooFar, TooBig, Blocked }
}
