namespace ZaltaVel.Logic.Gift77
{
    /// <summary>
    /// Why the lair gift is, or is not, there for a player at an altar.
    /// </summary>
    public enum LairGiftCheck
    {
        Ok,
        NotSecondGeneration,
        NotLairAltar,
        WrongClan,
        TooFar
    }
}
