namespace ZaltaVel.Logic.Village57
{
    /// <summary>Which camp robbed goods go home to: the raiders' own, one of their clan, or any.</summary>
    public enum HomeKind57
    {
        None,
        Own,
        Clan,
        Any,
    }

    /// <summary>Whether a vampire may take a camp's loot.</summary>
    public enum LootTakeVerdict57
    {
        Ok,
        Off,
        NoChest,
        TooFar,
        Busy,
        NotVampire,
        WrongClan,
        Empty,
    }
}
