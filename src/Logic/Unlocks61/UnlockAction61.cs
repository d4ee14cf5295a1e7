namespace ZaltaVel.Logic.Unlocks61
{
    /// <summary>The admin's unlock words: list, give, take.</summary>
    public enum UnlockAction61
    {
        List,
        Give,
        Take
    }
}
