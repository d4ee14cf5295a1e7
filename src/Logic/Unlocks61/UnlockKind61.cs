namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>What one term of a race's unlock condition asks for: a boss or a biome by name, or a count.</summary>
    public enum UnlockKind61
    {
        Boss,
        Bosses,
        Hours,
        Missions,
        Standing,
        Camps,
        Biome
    }
}
