namespace ZaltaVel.Logic.Village54
{
    /// <summary>A trip's phase as packed; 0 is no phase and never read back.</summary>
    public enum TripPhase54
    {
        None,
        Forming,
        Outbound,
        Selling,
        Returning,
        Home,
        Lost,
    }

    /// <summary>A trip's raid: none, planned on a leg, being fought, or ended.</summary>
    public enum RaidState54
    {
        None,
        Planned,
        Fighting,
        Repelled,
        Robbed,
    }

    /// <summary>What one step of a trip brought about.</summary>
    public enum TripEvent54
    {
        None,
        Departed,
        Arrived,
        LeftDest,
        RaidReached,
        RaidStarted,
        Repelled,
        Robbed,
        PackKilled,
        CameHome,
        Lost,
    }

    /// <summary>Whether a home sends a caravan now.</summary>
    public enum StartVerdict54
    {
        Ok,
        Off,
        Busy,
        NotRunning,
        NotDue,
        Capped,
        NoTrader,
        NoPeople,
        NotChosen,
    }

    /// <summary>Whether a player may take on a caravan's escort.</summary>
    public enum EscortVerdict54
    {
        Ok,
        NoBoard,
        TooFar,
        Shunned,
        NoCaravan,
        Closed,
        Already,
        Full,
    }
}
