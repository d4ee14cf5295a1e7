namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>The race pick asks this whether a race is open for a player, and why not.</summary>
    public interface IRaceUnlockGate61
    {
        bool Enabled { get; }
        bool IsUnlocked(string platform, long playerId, string race);
        string LockedText(string platform, long playerId, string race);
        string LockedLine(string platform, long playerId, string race);
    }
}
