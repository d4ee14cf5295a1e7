namespace ZaltaVel.Logic.Settlements43
{
    /// <summary>A commission's kind as packed: 1 a delivery, 2 the totem.</summary>
    public enum MissionKind43
    {
        Deliver = 1,
        Totem = 2,
    }

    /// <summary>Which settlement a board stands at.</summary>
    public enum MissionPlace43
    {
        None,
        VsPlace,
        VvTown,
    }

    /// <summary>The common offer or the asking player's own one.</summary>
    public enum MissionSlot43
    {
        Shared,
        Personal,
    }

    public enum MissionVerdict43
    {
        Ok,
        NoBoard,
        TooFar,
        Closed,
        NoJob,
        WrongKind,
        Taken,
        AlreadyDone,
        NotEnough,
        Busy,
    }

    /// <summary>The admin's "mission reset" words.</summary>
    public enum MissionCommand43
    {
        Usage,
        ResetBoard,
        ResetAll,
    }

    /// <summary>Which place a hunter's bounty standing goes to.</summary>
    public enum BountyStandingPlace43
    {
        None,
        BoardRead,
        NearestHeart,
    }
}
