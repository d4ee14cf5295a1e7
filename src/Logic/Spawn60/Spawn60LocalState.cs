namespace ZaltaVel.Logic.Spawn60
{
    /// <summary>This client's spawn-choice state: Held while the window keeps the player in place.</summary>
    public static class Spawn60LocalState
    {
        public static bool Held;
    }
}
