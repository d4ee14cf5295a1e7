namespace ZaltaVel.Logic.Codex67
{
    // What happened to a player that can earn codex pages: a state seen on a tick, or an earned feat.
    public enum CodexTrigger67
    {
        Start,
        Vampire,
        RevealedSeen,
        RevealFound,
        SettlementVisited,
        Bloodreavers,
        Ancestors,
        BloodMoon,
        Stake,
        DrivenOff,
        SeasonPoints,
        RankReached,
        BloodHunt
    }
}
